BagTidy = {}
