LibSquad = {}
