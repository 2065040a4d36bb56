SappersSquad = { version = "1.0" }
