-- A sample mod; files in mods/ that the server does not list are removed.
print("example mod loaded")
