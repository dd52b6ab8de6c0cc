# Build: open the project (%PROJECT%) and rebuild it.
frw.open_project(r"%PROJECT%")
frw.rebuild()
