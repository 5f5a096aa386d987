CREATE TABLE tblHubSpotConnectorCredentials (
    ConnectorInstanceId TEXT NOT NULL PRIMARY KEY,
    ConnectorName TEXT NOT NULL,
    AccessToken TEXT NOT NULL
);
