# Test object: size the TestLib of the instrumented copy (%EXPORT%) for %CLASSES% classes and
# %LINES% lines, then rebuild it.
frw.open_project(r"%EXPORT%")
frw.set_testlib(%CLASSES%, %LINES%)
frw.rebuild()
