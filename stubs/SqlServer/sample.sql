-- Sample data for the SQL Server stand-in: each catalog is an in-memory SQLite database attached under its name.
ATTACH ':memory:' AS VrnsDomainDB;
ATTACH ':memory:' AS Varonis;
ATTACH ':memory:' AS ShadowDB;
ATTACH ':memory:' AS ShadowDB1;
ATTACH ':memory:' AS ShadowDB2;

-- filer_hostname is the shadow DB's name, as the program looks it up
CREATE TABLE VrnsDomainDB.filers (filer_id INTEGER PRIMARY KEY, filer_hostname TEXT);
INSERT INTO VrnsDomainDB.filers VALUES (5, 'ShadowDB'), (11, 'ShadowDB1'), (12, 'ShadowDB2');

CREATE TABLE VrnsDomainDB.AD_SidIDs (sidID INTEGER PRIMARY KEY, Sid TEXT);
CREATE TABLE VrnsDomainDB.ActiveDirectory_users_and_groups (sidid INTEGER, Entity_Class INTEGER, sam_account_name TEXT);
INSERT INTO VrnsDomainDB.AD_SidIDs VALUES
    (1, 'S-1-5-21-1000-1101'), (2, 'S-1-5-21-1000-1102'), (3, 'S-1-5-21-1000-1103'), (4, 'S-1-5-21-1000-1104'),
    (5, 'S-1-5-21-1000-1105'), (6, 'S-1-5-21-1000-1106'), (7, 'S-1-5-21-1000-1107');
INSERT INTO VrnsDomainDB.ActiveDirectory_users_and_groups VALUES
    (1, 3, 'labuser01'), (2, 3, 'labuser02'), (3, 3, 'labuser03'), (4, 3, 'labuser04'),
    (5, 3, 'svc_backup'), (6, 3, 'administrator'), (7, 2, 'labusers_group');

-- the archive paths come first, where the program's random pick of a folder reaches them
CREATE TABLE ShadowDB.SDT_AccessPaths (AccessPath TEXT);
INSERT INTO ShadowDB.SDT_AccessPaths VALUES
    ('\\filer05\archive\2019'), ('\\filer05\share\finance'), ('\\filer05\share\hr'), ('\\filer05\share\it');
CREATE TABLE ShadowDB1.SDT_AccessPaths (AccessPath TEXT);
INSERT INTO ShadowDB1.SDT_AccessPaths VALUES
    ('\\filer11\archive\2020'), ('\\filer11\share\sales'), ('\\filer11\share\legal'), ('\\filer11\share\ops');
CREATE TABLE ShadowDB2.SDT_AccessPaths (AccessPath TEXT);
INSERT INTO ShadowDB2.SDT_AccessPaths VALUES
    ('\\filer12\archive\2021'), ('\\filer12\share\rnd'), ('\\filer12\share\qa'), ('\\filer12\share\docs'), ('\\filer12\home\o''brien'), ('\\filer12\home\o''neil');

-- Exchange mailboxes of each filer: Publisher_v8_6 starts at mailbox indexes 400 and 500
CREATE TABLE Varonis.EX_MailBox_5 (MailBoxName TEXT, OwnerSID TEXT, LegacyExchangeDN TEXT, MailboxUID TEXT, OwnerDomainNetbiosName TEXT);
CREATE TABLE Varonis.EX_MailBox_11 AS SELECT * FROM Varonis.EX_MailBox_5;
CREATE TABLE Varonis.EX_MailBox_12 AS SELECT * FROM Varonis.EX_MailBox_5;
WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 600)
INSERT INTO Varonis.EX_MailBox_5 SELECT 'mailbox' || i, 'S-1-5-21-5-' || i, '/o=Lab/ou=Exchange/cn=Recipients/cn=mailbox' || i, 'uid-5-' || i, 'LAB05' FROM n;
WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 600)
INSERT INTO Varonis.EX_MailBox_11 SELECT 'mailbox' || i, 'S-1-5-21-11-' || i, '/o=Lab/ou=Exchange/cn=Recipients/cn=mailbox' || i, 'uid-11-' || i, 'LAB11' FROM n;
WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 600)
INSERT INTO Varonis.EX_MailBox_12 SELECT 'mailbox' || i, 'S-1-5-21-12-' || i, '/o=Lab/ou=Exchange/cn=Recipients/cn=mailbox' || i, 'uid-12-' || i, 'LAB12' FROM n;
