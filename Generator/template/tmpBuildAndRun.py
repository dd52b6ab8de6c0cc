# Run: rebuild the project (%PROJECT%), download it to the controller (%CONNECTION%) and start it.
frw.open_project(r"%PROJECT%")
frw.connect(r"%CONNECTION%")
frw.rebuild()
frw.download()
frw.start()
