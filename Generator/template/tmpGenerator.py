# Generate: create the application from the project (%PROJECT%) with the configuration
# (%CONFIG%) in the export folder (%EXPORT%); %BUILD% is the build call when the job builds too.
frw.open_project(r"%PROJECT%")
frw.generate(r"%EXPORT%", r"%CONFIG%")
%BUILD%
