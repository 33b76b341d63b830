-- Test data: departments, groups, users and their details. The fixture adds the passwords and permission
-- blobs, made with the project's own cypher.
-- department 1 holds the unplaced, whom every group sees; 2 is the company, the root of the tree
INSERT INTO DDepartment (ParentGroupId, DepartmentName, DepartmentDescription, Hierarchy, Depth) VALUES (0, 'Unassigned', 'Not yet placed', '1', 0);
INSERT INTO DDepartment (ParentGroupId, DepartmentName, DepartmentDescription, Hierarchy, Depth) VALUES (0, 'Company', 'The whole company', '2', 0);
INSERT INTO DDepartment (ParentGroupId, DepartmentName, DepartmentDescription, Hierarchy, Depth) VALUES (2, 'Sales', 'Sales team', '2.3', 1);
INSERT INTO DDepartment (ParentGroupId, DepartmentName, DepartmentDescription, Hierarchy, Depth) VALUES (3, 'Support', 'Support desk', '2.3.4', 2);
INSERT INTO DDepartment (ParentGroupId, DepartmentName, DepartmentDescription, Hierarchy, Depth) VALUES (2, 'Research', 'Research lab', '2.5', 1);

INSERT INTO DUserGroup (GroupName, GroupDescription, EncryptedPermissions) VALUES ('Administrators', 'Everything', '');
INSERT INTO DUserGroup (GroupName, GroupDescription, EncryptedPermissions) VALUES ('Staff', 'Sales staff', '');
INSERT INTO DUserGroup (GroupName, GroupDescription, EncryptedPermissions) VALUES ('Researchers', 'Research staff', '');
INSERT INTO DUserGroup (GroupName, GroupDescription, EncryptedPermissions) VALUES ('Office only', 'No remote access', '');

INSERT INTO DUserGroupToDepartmentPermissions (UserGroupId, DepartmentId, EncryptedPermissions) VALUES (1, 2, '');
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
INSERT INTO DSearchableFieldData (UserId, Forename, Surname, JobFunction) SELECT Id, AccountName, 'Tester', Description FROM DUser WHERE Id BETWEEN 5 AND 11;

-- users who never show in a search: ex-directory, and past their end date
INSERT INTO DUser (AccountName, DisplayName, Description, EmailAddress, ExDirectory) VALUES ('kate', 'Kate Known', 'Ex-directory', 'kate@example.org', 1);
INSERT INTO DUser (AccountName, DisplayName, Description, EmailAddress, EndDate) VALUES ('leo', 'Leo Left', 'Gone', 'leo@example.org', '2020-01-01');
INSERT INTO DUserToDepartment (UserId, DepartmentId) VALUES (12, 3);
INSERT INTO DUserToDepartment (UserId, DepartmentId) VALUES (13, 3);
INSERT INTO DSearchableFieldData (UserId, Forename, Surname, JobFunction) VALUES (12, 'Kate', 'Known', 'Hidden');
INSERT INTO DSearchableFieldData (UserId, Forename, Surname, JobFunction) VALUES (13, 'Leo', 'Left', 'Former');

-- enough Support staff to page through (ids 14 to 25)
INSERT INTO DUser (AccountName, DisplayName, EmailAddress) VALUES ('s01', 'Support 01', 's01@example.org');
INSERT INTO DUser (AccountName, DisplayName, EmailAddress) VALUES ('s02', 'Support 02', 's02@example.org');
INSERT INTO DUser (AccountName, DisplayName, EmailAddress) VALUES ('s03', 'Support 03', 's03@example.org');
INSERT INTO DUser (AccountName, DisplayName, EmailAddress) VALUES ('s04', 'Support 04', 's04@example.org');
INSERT INTO DUser (AccountName, DisplayName, EmailAddress) VALUES ('s05', 'Support 05', 's05@example.org');
INSERT INTO DUser (AccountName, DisplayName, EmailAddress) VALUES ('s06', 'Support 06', 's06@example.org');
INSERT INTO DUser (AccountName, DisplayName, EmailAddress) VALUES ('s07', 'Support 07', 's07@example.org');
INSERT INTO DUser (AccountName, DisplayName, EmailAddress) VALUES ('s08', 'Support 08', 's08@example.org');
INSERT INTO DUser (AccountName, DisplayName, EmailAddress) VALUES ('s09', 'Support 09', 's09@example.org');
INSERT INTO DUser (AccountName, DisplayName, EmailAddress) VALUES ('s10', 'Support 10', 's10@example.org');
INSERT INTO DUser (AccountName, DisplayName, EmailAddress) VALUES ('s11', 'Support 11', 's11@example.org');
INSERT INTO DUser (AccountName, DisplayName, EmailAddress) VALUES ('s12', 'Support 12', 's12@example.org');
INSERT INTO DUserToDepartment (UserId, DepartmentId) SELECT Id, 4 FROM DUser WHERE AccountName LIKE 's__';
INSERT INTO DSearchableFieldData (UserId, Forename, Surname, JobFunction) SELECT Id, 'Support', DisplayName, 'Helpdesk' FROM DUser WHERE AccountName LIKE 's__';

-- field groups, fields and searches
INSERT INTO DSearchableFieldGroup (ParentGroupId, GroupName) VALUES (0, 'All fields');
INSERT INTO DSearchableFieldGroup (ParentGroupId, GroupName) VALUES (1, 'Contact');
INSERT INTO DSearchableFieldGroup (ParentGroupId, GroupName) VALUES (1, 'Private');
INSERT INTO DUserGroupToSearchableFieldGroupPermissions (UserGroupId, SearchableFieldGroupId, EncryptedPermissions) VALUES (1, 1, '');
INSERT INTO DUserGroupToSearchableFieldGroupPermissions (UserGroupId, SearchableFieldGroupId, EncryptedPermissions) VALUES (2, 2, '');
INSERT INTO DUserGroupToSearchableFieldGroupPermissions (UserGroupId, SearchableFieldGroupId, EncryptedPermissions) VALUES (3, 2, '');

INSERT INTO DFixedField (Name, ColumnName, Type) VALUES ('Display name', 'DisplayName', 'Text');
INSERT INTO DFixedField (Name, ColumnName, Type) VALUES ('Forename', 'Forename', 'Text');
INSERT INTO DFixedField (Name, ColumnName, Type) VALUES ('Surname', 'Surname', 'Text');
INSERT INTO DFixedField (Name, ColumnName, Type) VALUES ('Job', 'JobFunction', 'Text');
INSERT INTO DFixedField (Name, ColumnName, Type) VALUES ('E-mail', 'EmailAddress', 'Email');
INSERT INTO DFixedField (Name, ColumnName, Type) VALUES ('Extension', 'ExtensionNumber', 'Text');
INSERT INTO DFixedField (Name, ColumnName, Type) VALUES ('Department', 'DepartmentName', 'Text');
INSERT INTO DDefinableField (Name, ColumnName, Type, Composite) VALUES ('Nickname', 'Text1', 'Text', 0);
INSERT INTO DDefinableField (Name, ColumnName, Type, Composite) VALUES ('Web page', 'URL1', 'URL', 0);
INSERT INTO DDefinableField (Name, ColumnName, Type, Composite) VALUES ('Mobile', 'Phone1', 'Phone number', 0);
INSERT INTO DDefinableField (Name, ColumnName, Type, Composite) VALUES ('Birthday', 'Date1', 'Date', 0);
INSERT INTO DDefinableField (Name, ColumnName, Type, Composite) VALUES ('Car owner', 'Boolean1', 'Boolean', 0);
INSERT INTO DDefinableField (Name, ColumnName, Type, Composite) VALUES ('Badge photo', 'Image2', 'Image', 0);
INSERT INTO DDefinableField (Name, ColumnName, Type, Composite) VALUES ('Private mail', 'Email1', 'Email', 0);
INSERT INTO DDefinableField (Name, ColumnName, Type, Composite, FieldOne, FieldTwo, Delimiter) VALUES ('Full name', '', 'Text', 1, 'Forename', 'Surname', ' ');
INSERT INTO DSearchableFieldMap (FixedFieldId) VALUES (1);
INSERT INTO DSearchableFieldMap (FixedFieldId) VALUES (2);
INSERT INTO DSearchableFieldMap (FixedFieldId) VALUES (3);
INSERT INTO DSearchableFieldMap (FixedFieldId) VALUES (4);
INSERT INTO DSearchableFieldMap (FixedFieldId) VALUES (5);
INSERT INTO DSearchableFieldMap (FixedFieldId) VALUES (6);
INSERT INTO DSearchableFieldMap (FixedFieldId) VALUES (7);
INSERT INTO DSearchableFieldMap (DefinableFieldId) VALUES (1);
INSERT INTO DSearchableFieldMap (DefinableFieldId) VALUES (2);
INSERT INTO DSearchableFieldMap (DefinableFieldId) VALUES (3);
INSERT INTO DSearchableFieldMap (DefinableFieldId) VALUES (4);
INSERT INTO DSearchableFieldMap (DefinableFieldId) VALUES (5);
INSERT INTO DSearchableFieldMap (DefinableFieldId) VALUES (6);
INSERT INTO DSearchableFieldMap (DefinableFieldId) VALUES (7);
INSERT INTO DSearchableFieldMap (DefinableFieldId) VALUES (8);
INSERT INTO DDefinableField (Name, ColumnName, Type, Composite) VALUES ('Profile photo', 'Image1', 'Image', 0);
INSERT INTO DSearchableFieldMap (DefinableFieldId) VALUES (9);
-- a composite with a date part and no delimiter of its own
INSERT INTO DDefinableField (Name, ColumnName, Type, Composite, FieldOne, FieldTwo, Delimiter) VALUES ('Nick and birthday', '', 'Text', 1, 'Nickname', 'Birthday', '');
INSERT INTO DSearchableFieldMap (DefinableFieldId) VALUES (10);
INSERT INTO DFieldToFieldGroup (FieldMapId, FieldGroupId) SELECT Id, 2 FROM DSearchableFieldMap WHERE Id <> 14;
INSERT INTO DFieldToFieldGroup (FieldMapId, FieldGroupId) VALUES (14, 3);
INSERT INTO DGlobalSearch (FieldMapId) VALUES (1);
INSERT INTO DGlobalSearch (FieldMapId) VALUES (4);

INSERT INTO DUserSearch (Name, Description) VALUES ('Reserved', 'Kept by the system');
INSERT INTO DUserSearch (Name, Description) VALUES ('Staff directory', 'Everyone you may see');
INSERT INTO DUserSearch (Name, Description) VALUES ('Research directory', '');
INSERT INTO DUserSearch (Name, Description) VALUES ('My contacts', 'Private');
INSERT INTO DUserSearchToSearchableFieldMap (UserSearchId, SearchableFieldMapId, Visible, Editable, Position, PredefinedValue) VALUES (2, 1, 1, 1, 1, '');
INSERT INTO DUserSearchToSearchableFieldMap (UserSearchId, SearchableFieldMapId, Visible, Editable, Position, PredefinedValue) VALUES (2, 4, 1, 1, 2, '');
INSERT INTO DUserSearchToSearchableFieldMap (UserSearchId, SearchableFieldMapId, Visible, Editable, Position, PredefinedValue) VALUES (2, 5, 1, 1, 3, '');
INSERT INTO DUserSearchToSearchableFieldMap (UserSearchId, SearchableFieldMapId, Visible, Editable, Position, PredefinedValue) VALUES (2, 6, 1, 0, 4, '');
INSERT INTO DUserSearchToSearchableFieldMap (UserSearchId, SearchableFieldMapId, Visible, Editable, Position, PredefinedValue) VALUES (2, 7, 0, 0, 5, '');
INSERT INTO DUserSearchToSearchableFieldMap (UserSearchId, SearchableFieldMapId, Visible, Editable, Position, PredefinedValue) VALUES (2, 15, 1, 1, 6, '');
INSERT INTO DUserSearchToSearchableFieldMap (UserSearchId, SearchableFieldMapId, Visible, Editable, Position, PredefinedValue) VALUES (2, 11, 1, 1, 7, '');
INSERT INTO DUserSearchToSearchableFieldMap (UserSearchId, SearchableFieldMapId, Visible, Editable, Position, PredefinedValue) VALUES (2, 9, 1, 1, 8, '');
INSERT INTO DUserSearchToSearchableFieldMap (UserSearchId, SearchableFieldMapId, Visible, Editable, Position, PredefinedValue) VALUES (3, 1, 1, 1, 1, '');
INSERT INTO DUserSearchToSearchableFieldMap (UserSearchId, SearchableFieldMapId, Visible, Editable, Position, PredefinedValue) VALUES (3, 4, 1, 1, 2, '');
INSERT INTO DUserSearchToSearchableFieldMap (UserSearchId, SearchableFieldMapId, Visible, Editable, Position, PredefinedValue) VALUES (4, 1, 1, 1, 1, '');
INSERT INTO DUserSearchToSearchableFieldMap (UserSearchId, SearchableFieldMapId, Visible, Editable, Position, PredefinedValue) VALUES (4, 2, 1, 1, 2, '');
INSERT INTO DUserGroupToUserSearch (UserGroupId, UserSearchId) VALUES (1, 2);
INSERT INTO DUserGroupToUserSearch (UserGroupId, UserSearchId) VALUES (1, 3);
INSERT INTO DUserGroupToUserSearch (UserGroupId, UserSearchId) VALUES (2, 2);
INSERT INTO DUserGroupToUserSearch (UserGroupId, UserSearchId) VALUES (3, 3);
INSERT INTO DUserToPrivateSearch (UserId, SearchId) VALUES (2, 4);

-- alice's details: custom data, extension, relation, notes (current, expired, future)
UPDATE DSearchableFieldData SET Text1 = 'Ali', URL1 = 'http://example.org/alice', Phone1 = '555 0100', Date1 = 45000, Boolean1 = 1, Email1 = 'ali@private.example.org' WHERE UserId = 2;
INSERT INTO DPabx (PabxCode) VALUES ('HQ');
INSERT INTO DExtension (ExtensionNumber, PabxId, Description) VALUES ('1001', 1, 'Desk');
INSERT INTO DExtension (ExtensionNumber, PabxId, Description) VALUES ('1002', 1, 'Desk');
INSERT INTO DExtension (ExtensionNumber, PabxId, Description) VALUES ('2001', 1, 'Lab');
INSERT INTO DExtension (ExtensionNumber, PabxId, Description) VALUES ('2002', 1, 'Lab');
UPDATE DSearchableFieldData SET URL1 = 'https://example.org/bob' WHERE UserId = 3;
INSERT INTO DUserExtension (UserId, ExtensionId, MainExtension, PrimaryUser) VALUES (2, 1, 1, 1);
INSERT INTO DUserExtension (UserId, ExtensionId, MainExtension, PrimaryUser) VALUES (3, 2, 1, 0);
INSERT INTO DRelatedUser (RelatedUserId, UserId) VALUES (3, 2);
INSERT INTO DUserNotes (Name, Data, StartDate, EndDate, UserId) VALUES ('Current note', 'In the office this week', DATEADD(day, -2, GETDATE()), DATEADD(day, 5, GETDATE()), 2);
INSERT INTO DUserNotes (Name, Data, StartDate, EndDate, UserId) VALUES ('Expired note', 'Last year', DATEADD(day, -40, GETDATE()), DATEADD(day, -30, GETDATE()), 2);
INSERT INTO DUserNotes (Name, Data, StartDate, EndDate, UserId) VALUES ('Future note', 'Next month', DATEADD(day, 30, GETDATE()), DATEADD(day, 40, GETDATE()), 2);
INSERT INTO DUserNotes (Name, Data, StartDate, EndDate, UserId) VALUES ('Bob note', 'Visible to colleagues', NULL, NULL, 3);
