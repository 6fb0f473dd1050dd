-- A tenant database: the tables the service and the Mimerex library use, and the rows every
-- tenant database has.
CREATE TABLE tPerson (
    Id INT NOT NULL PRIMARY KEY,
    sPersonLogin NVARCHAR(100),
    sPersonName NVARCHAR(200),
    sPersonEmail NVARCHAR(254),
    Email2 NVARCHAR(254),
    bPersonAccountDisabled BIT NOT NULL DEFAULT 0,
    dPersonRemoved DATETIME
);
CREATE TABLE tPersonEmailUsage (
    iPersonId INT NOT NULL,
    sEmail NVARCHAR(254) NOT NULL,
    dUsed DATETIME NOT NULL
);
CREATE TABLE AzureAdTenant (
    AzureTenantId NVARCHAR(100) NOT NULL
);
CREATE TABLE tDbProperty (
    sDbPropertyName NVARCHAR(100) NOT NULL PRIMARY KEY,
    sDbPropertyValue NVARCHAR(4000)
);
INSERT INTO tPerson (Id, sPersonLogin, sPersonName) VALUES (1, 'SYSTEM', 'System'), (2, 'GUEST', 'Guest');
INSERT INTO tDbProperty (sDbPropertyName, sDbPropertyValue) VALUES ('DbVersion', '1'), ('LocaleId', '1033');
