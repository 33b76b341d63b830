-- Test data: departments, groups, users and their details. The fixture adds the passwords and permission
-- blobs, made with the project's own cypher.
INSERT INTO DDepartment (ParentGroupId, DepartmentName, DepartmentDescription, Hierarchy, Depth) VALUES (0, 'Company', 'The whole company', '1', 0);
INSERT INTO DDepartment (ParentGroupId, DepartmentName, DepartmentDescription, Hierarchy, Depth) VALUES (1, 'Unassigned', 'Not yet placed', '1.2', 1);
INSERT INTO DDepartment (ParentGroupId, DepartmentName, DepartmentDescription, Hierarchy, Depth) VALUES (1, 'Sales', 'Sales team', '1.3', 1);
INSERT INTO DDepartment (ParentGroupId, DepartmentName, DepartmentDescription, Hierarchy, Depth) VALUES (3, 'Support', 'Support desk', '1.3.4', 2);
INSERT INTO DDepartment (ParentGroupId, DepartmentName, DepartmentDescription, Hierarchy, Depth) VALUES (1, 'Research', 'Research lab', '1.5', 1);

INSERT INTO DUserGroup (GroupName, GroupDescription, EncryptedPermissions) VALUES ('Administrators', 'Everything', '');
INSERT INTO DUserGroup (GroupName, GroupDescription, EncryptedPermissions) VALUES ('Staff', 'Sales staff', '');
INSERT INTO DUserGroup (GroupName, GroupDescription, EncryptedPermissions) VALUES ('Researchers', 'Research staff', '');
INSERT INTO DUserGroup (GroupName, GroupDescription, EncryptedPermissions) VALUES ('Office only', 'No remote access', '');

INSERT INTO DUserGroupToDepartmentPermissions (UserGroupId, DepartmentId, EncryptedPermissions) VALUES (1, 1, '');
INSERT INTO DUserGroupToDepartmentPermissions (UserGroupId, DepartmentId, EncryptedPermissions) VALUES (2, 3, '');
INSERT INTO DUserGroupToDepartmentPermissions (UserGroupId, DepartmentId, EncryptedPermissions) VALUES (3, 5, '');

INSERT INTO DUserHighlight (HighlightName, HighlightDescription, BackgroundColour, ForegroundColour, Blink) VALUES ('Away', 'Out of the office', 255, 16777215, 0);
INSERT INTO DUserHighlight (HighlightName, HighlightDescription, BackgroundColour, ForegroundColour, Blink) VALUES ('Urgent', 'Call at once', 65280, 0, 1);

INSERT INTO DPostalAddress (PostalName, Address1, Address2, Address3, Address4, County, Country, Postcode) VALUES ('Head office', '1 High Street', 'Floor 2', '', '', 'Kent', 'England', 'CT1 1AA');
INSERT INTO DPostalAddress (PostalName, Address1, Address2, Address3, Address4, County, Country, Postcode) VALUES ('Lab', '9 Science Park', '', '', '', 'Cambs', 'England', 'CB4 0WS');

-- 1 admin, 2 alice, 3 bob, 4 carol (Research), 5 dave, 6 erin, 7 frank, 8 gina, 9 hank, 10 ivy, 11 jack
INSERT INTO DUser (AccountName, DisplayName, Description, EmailAddress, PostalAddressId, HighlightId) VALUES ('admin', 'Administrator', 'Runs the directory', 'admin@example.org', NULL, NULL);
INSERT INTO DUser (AccountName, DisplayName, Description, EmailAddress, PostalAddressId, HighlightId) VALUES ('alice', 'Alice Archer', 'Sales lead', 'alice@example.org', 1, 1);
INSERT INTO DUser (AccountName, DisplayName, Description, EmailAddress, PostalAddressId, HighlightId) VALUES ('bob', 'Bob Baker', 'Sales', 'bob@example.org', NULL, NULL);
INSERT INTO DUser (AccountName, DisplayName, Description, EmailAddress, PostalAddressId, HighlightId) VALUES ('carol', 'Carol Cole', 'Research', 'carol@example.org', 2, NULL);
INSERT INTO DUser (AccountName, DisplayName, Description, EmailAddress) VALUES ('dave', 'Dave Dunn', 'Policy checks', 'dave@example.org');
INSERT INTO DUser (AccountName, DisplayName, Description, EmailAddress, PasswordMustChange) VALUES ('erin', 'Erin Eve', 'Must change', 'erin@example.org', 1);
INSERT INTO DUser (AccountName, DisplayName, Description, EmailAddress, PasswordMustChange, CannotChangePassword) VALUES ('frank', 'Frank Fox', 'Cannot change', 'frank@example.org', 1, 1);
INSERT INTO DUser (AccountName, DisplayName, Description, EmailAddress) VALUES ('gina', 'Gina Gray', 'Lockout checks', 'gina@example.org');
INSERT INTO DUser (AccountName, DisplayName, Description, EmailAddress) VALUES ('hank', 'Hank Hill', 'Password changes', 'hank@example.org');
INSERT INTO DUser (AccountName, DisplayName, Description, EmailAddress) VALUES ('ivy', 'Ivy Irons', 'Office only', 'ivy@example.org');

INSERT INTO DUser (AccountName, DisplayName, Description, EmailAddress) VALUES ('jack', 'Jack Jones', 'Old password', 'jack@example.org');

INSERT INTO DUserToUserGroup (UserId, GroupId) VALUES (1, 1);
INSERT INTO DUserToUserGroup (UserId, GroupId) VALUES (2, 2);
INSERT INTO DUserToUserGroup (UserId, GroupId) VALUES (3, 2);
INSERT INTO DUserToUserGroup (UserId, GroupId) VALUES (4, 3);
INSERT INTO DUserToUserGroup (UserId, GroupId) VALUES (5, 2);
INSERT INTO DUserToUserGroup (UserId, GroupId) VALUES (6, 2);
INSERT INTO DUserToUserGroup (UserId, GroupId) VALUES (7, 2);
INSERT INTO DUserToUserGroup (UserId, GroupId) VALUES (8, 2);
INSERT INTO DUserToUserGroup (UserId, GroupId) VALUES (9, 2);
INSERT INTO DUserToUserGroup (UserId, GroupId) VALUES (10, 4);
INSERT INTO DUserToUserGroup (UserId, GroupId) VALUES (11, 2);

INSERT INTO DUserToDepartment (UserId, DepartmentId) VALUES (2, 3);
INSERT INTO DUserToDepartment (UserId, DepartmentId) VALUES (3, 4);
INSERT INTO DUserToDepartment (UserId, DepartmentId) VALUES (4, 5);
INSERT INTO DUserToDepartment (UserId, DepartmentId) VALUES (5, 3);
INSERT INTO DUserToDepartment (UserId, DepartmentId) VALUES (6, 3);
INSERT INTO DUserToDepartment (UserId, DepartmentId) VALUES (7, 3);
INSERT INTO DUserToDepartment (UserId, DepartmentId) VALUES (8, 3);
INSERT INTO DUserToDepartment (UserId, DepartmentId) VALUES (9, 3);
INSERT INTO DUserToDepartment (UserId, DepartmentId) VALUES (11, 3);

INSERT INTO DSearchableFieldData (UserId, Forename, Surname, Title, JobFunction) VALUES (1, 'Ada', 'Admin', 'Ms', 'Administrator');
INSERT INTO DSearchableFieldData (UserId, Forename, Surname, Title, JobFunction) VALUES (2, 'Alice', 'Archer', 'Ms', 'Sales lead');
INSERT INTO DSearchableFieldData (UserId, Forename, Surname, Title, JobFunction) VALUES (3, 'Bob', 'Baker', 'Mr', 'Salesman');
INSERT INTO DSearchableFieldData (UserId, Forename, Surname, Title, JobFunction) VALUES (4, 'Carol', 'Cole', 'Dr', 'Chemist');
