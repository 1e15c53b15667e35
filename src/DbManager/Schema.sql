-- The server's tables. ServerType: 0 Negozio (a shop, which logs in to its head office at AddressHO, host[:port]), 1 Sede.
CREATE TABLE IF NOT EXISTS ServerConfig (ID int PRIMARY KEY, ServerType int NOT NULL, AddressHO text);
INSERT INTO ServerConfig (ID, ServerType, AddressHO) VALUES (1, 1, NULL) ON CONFLICT (ID) DO NOTHING;
CREATE TABLE IF NOT EXISTS Category (ID int PRIMARY KEY, Description text NOT NULL);
