-- The tables that Database.cs reads and writes.
CREATE TABLE IF NOT EXISTS users (
    email VARCHAR(255) NOT NULL PRIMARY KEY,
    password VARCHAR(255) NOT NULL
);

CREATE TABLE IF NOT EXISTS node_connections (
    ipAddress VARCHAR(45) NOT NULL,
    macAddress VARCHAR(255) NOT NULL,
    port INT NOT NULL,
    email VARCHAR(255) NOT NULL,
    operatingSystem VARCHAR(255) NOT NULL,
    connectionTimestamp INT NOT NULL,
    country VARCHAR(255) NOT NULL,
    state VARCHAR(255) NOT NULL,
    city VARCHAR(255) NOT NULL,
    version VARCHAR(255) NOT NULL,
    hash VARCHAR(255) NOT NULL,
    status VARCHAR(16) NOT NULL
);

CREATE TABLE IF NOT EXISTS blocked_sites (
    pattern VARCHAR(255) NOT NULL
);
