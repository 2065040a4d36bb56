Carbonite = {}
