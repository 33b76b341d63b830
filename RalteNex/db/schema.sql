-- RalteNex database: tables, views, table-valued functions and the stored procedure the web application uses.
-- Run on a new, empty database. Batches are separated by GO.

CREATE TABLE DSystemOptions (
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ActivationKey NVARCHAR(256) NULL,
    SerialNumber NVARCHAR(256) NULL
);

CREATE TABLE DPasswordPolicy (
    Id INT NOT NULL PRIMARY KEY,
    MinimumLength INT NOT NULL,
    History INT NOT NULL,
    MinimumAge INT NOT NULL,
    MaximumAge INT NOT NULL,
    UpperChar BIT NOT NULL,
    LowerChar BIT NOT NULL,
    NumericChar BIT NOT NULL,
    NonAlphaChar BIT NOT NULL,
    NotAccountName BIT NOT NULL,
    NotUserName BIT NOT NULL,
    FailureLimit INT NOT NULL,
    LockoutDuration INT NOT NULL
);

CREATE TABLE DPostalAddress (
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    PostalName NVARCHAR(50) NULL,
    Address1 NVARCHAR(100) NULL,
    Address2 NVARCHAR(100) NULL,
    Address3 NVARCHAR(100) NULL,
    Address4 NVARCHAR(100) NULL,
    County NVARCHAR(100) NULL,
    Country NVARCHAR(100) NULL,
    Postcode NVARCHAR(10) NULL
);

CREATE TABLE DUserHighlight (
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    HighlightName NVARCHAR(64) NOT NULL,
    HighlightDescription NVARCHAR(256) NULL,
    BackgroundColour INT NOT NULL,
    ForegroundColour INT NOT NULL,
    Blink BIT NOT NULL
);

CREATE TABLE DUser (
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    AccountName NVARCHAR(64) NOT NULL,
    DisplayName NVARCHAR(128) NULL,
    Description NVARCHAR(256) NULL,
    EmailAddress NVARCHAR(250) NULL,
    DefaultSearchId INT NULL,
    EncryptedPermissions NVARCHAR(MAX) NULL,
    ExDirectory BIT NOT NULL DEFAULT 0,
    StartDate DATETIME NULL,
    EndDate DATETIME NULL,
    PasswordNeverExpires BIT NOT NULL DEFAULT 0,
    CannotChangePassword BIT NOT NULL DEFAULT 0,
    PasswordMustChange BIT NOT NULL DEFAULT 0,
    FailedLoginCount INT NULL DEFAULT 0,
    FailedLoginDate DATETIME NULL,
    PostalAddressId INT NULL,
    HighlightId INT NULL
);

CREATE TABLE DUserCredentials (
    UserId INT NOT NULL PRIMARY KEY,
    Data VARBINARY(MAX) NOT NULL,
    LastModified DATETIME NULL
);

CREATE TABLE DPasswordHistory (
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    UserId INT NOT NULL,
    TimeAdded DATETIME NOT NULL,
    Data NVARCHAR(512) NOT NULL
);

CREATE TABLE DAdminAuditRecord (
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    UserName NVARCHAR(MAX) NULL,
    LogTimeStamp DATETIME NOT NULL,
    Operation NVARCHAR(MAX) NULL,
    ObjectClass NVARCHAR(MAX) NULL,
    ObjectName NVARCHAR(MAX) NULL,
    [Content] NVARCHAR(MAX) NULL,
    OwningObjectId INT NOT NULL,
    OwningObjectType INT NOT NULL
);

CREATE TABLE DSearchableFieldData (
    UserId INT NOT NULL PRIMARY KEY,
    Forename NVARCHAR(64) NULL,
    Surname NVARCHAR(64) NULL,
    Title NVARCHAR(32) NULL,
    JobFunction NVARCHAR(128) NULL,
    Image1 VARBINARY(MAX) NULL,
    Image2 VARBINARY(MAX) NULL,
    Text1 NVARCHAR(256) NULL,
    Text2 NVARCHAR(256) NULL,
    Email1 NVARCHAR(256) NULL,
    URL1 NVARCHAR(256) NULL,
    Phone1 NVARCHAR(64) NULL,
    Date1 INT NULL,
    Date2 INT NULL,
    Boolean1 BIT NULL
);

CREATE TABLE DDepartment (
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ParentGroupId INT NOT NULL,
    DepartmentName NVARCHAR(128) NOT NULL,
    DepartmentDescription NVARCHAR(256) NULL,
    Hierarchy NVARCHAR(256) NOT NULL,
    Depth INT NOT NULL
);

CREATE TABLE DUserToDepartment (
    UserId INT NOT NULL,
    DepartmentId INT NOT NULL
);

CREATE TABLE DUserGroup (
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    GroupName NVARCHAR(128) NOT NULL,
    GroupDescription NVARCHAR(256) NULL,
    EncryptedPermissions NVARCHAR(MAX) NOT NULL
);

CREATE TABLE DUserToUserGroup (
    UserId INT NOT NULL,
    GroupId INT NOT NULL
);

CREATE TABLE DUserGroupToDepartmentPermissions (
    UserGroupId INT NOT NULL,
    DepartmentId INT NOT NULL,
    EncryptedPermissions NVARCHAR(MAX) NOT NULL
);

CREATE TABLE DSearchableFieldGroup (
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ParentGroupId INT NOT NULL,
    GroupName NVARCHAR(128) NOT NULL
);

CREATE TABLE DUserGroupToSearchableFieldGroupPermissions (
    UserGroupId INT NOT NULL,
    SearchableFieldGroupId INT NOT NULL,
    EncryptedPermissions NVARCHAR(MAX) NOT NULL
);

CREATE TABLE DFixedField (
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Name NVARCHAR(128) NOT NULL,
    ColumnName NVARCHAR(128) NOT NULL,
    Type NVARCHAR(32) NOT NULL
);

CREATE TABLE DDefinableField (
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Name NVARCHAR(128) NOT NULL,
    ColumnName NVARCHAR(128) NULL,
    Type NVARCHAR(32) NULL,
    Composite BIT NOT NULL DEFAULT 0,
    FieldOne NVARCHAR(128) NULL,
    FieldTwo NVARCHAR(128) NULL,
    Delimiter NVARCHAR(8) NULL
);

CREATE TABLE DBusinessObjectField (
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Name NVARCHAR(128) NOT NULL,
    ColumnName NVARCHAR(128) NOT NULL
);

CREATE TABLE DSearchableFieldMap (
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FixedFieldId INT NULL,
    DefinableFieldId INT NULL,
    BusinessObjectId INT NULL
);

CREATE TABLE DFieldToFieldGroup (
    FieldMapId INT NOT NULL,
    FieldGroupId INT NOT NULL
);

CREATE TABLE DGlobalSearch (
    FieldMapId INT NOT NULL
);

CREATE TABLE DUserSearch (
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Name NVARCHAR(128) NOT NULL,
    Description NVARCHAR(256) NULL
);

CREATE TABLE DUserSearchToSearchableFieldMap (
    UserSearchId INT NOT NULL,
    SearchableFieldMapId INT NOT NULL,
    Visible BIT NOT NULL,
    Editable BIT NOT NULL,
    Position INT NOT NULL,
    PredefinedValue NVARCHAR(256) NULL
);

CREATE TABLE DUserGroupToUserSearch (
    UserGroupId INT NOT NULL,
    UserSearchId INT NOT NULL
);

CREATE TABLE DUserToPrivateSearch (
    UserId INT NOT NULL,
    SearchId INT NOT NULL
);

CREATE TABLE DPabx (
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    PabxCode NVARCHAR(32) NOT NULL
);

CREATE TABLE DExtension (
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ExtensionNumber NVARCHAR(32) NOT NULL,
    PabxId INT NOT NULL,
    Description NVARCHAR(256) NULL
);

CREATE TABLE DUserExtension (
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    UserId INT NOT NULL,
    ExtensionId INT NOT NULL,
    MainExtension BIT NOT NULL,
    PrimaryUser BIT NOT NULL
);

CREATE TABLE DRelatedUser (
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    RelatedUserId INT NOT NULL,
    UserId INT NOT NULL
);

CREATE TABLE DUserNotes (
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Name NVARCHAR(255) NOT NULL,
    Data NVARCHAR(MAX) NULL,
    StartDate DATETIME NULL,
    EndDate DATETIME NULL,
    UserId INT NOT NULL
);
GO

-- every department below @Id, @Id included
CREATE FUNCTION dbo.GetSubDepartments (@Id INT)
RETURNS TABLE
AS
RETURN (
    WITH Sub (ID) AS (
        SELECT Id FROM DDepartment WHERE Id = @Id
        UNION ALL
        SELECT d.Id FROM DDepartment AS d JOIN Sub ON d.ParentGroupId = Sub.ID
    )
    SELECT ID FROM Sub
)
GO

-- every department above @Id, @Id included
CREATE FUNCTION dbo.GetParentDepartments (@Id INT)
RETURNS TABLE
AS
RETURN (
    WITH Parents (ID, ParentGroupId) AS (
        SELECT Id, ParentGroupId FROM DDepartment WHERE Id = @Id
        UNION ALL
        SELECT d.Id, d.ParentGroupId FROM DDepartment AS d JOIN Parents ON d.Id = Parents.ParentGroupId
    )
    SELECT ID FROM Parents
)
GO

-- clears the failed sign-in count once the policy's lockout duration (minutes) has passed
CREATE PROCEDURE dbo.ResetDQAccountLockout
    @AccountName VARCHAR(64)
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE DUser SET FailedLoginCount = 0, FailedLoginDate = NULL
    WHERE AccountName = @AccountName AND FailedLoginDate IS NOT NULL
      AND FailedLoginDate < DATEADD(minute, -(SELECT LockoutDuration FROM DPasswordPolicy WHERE Id = 1), GETDATE());
END
GO

CREATE VIEW DSearchField_VIEW AS
SELECT m.Id, f.Name, f.ColumnName, f.Type, 0 AS Composite, NULL AS FieldOne, NULL AS FieldTwo, NULL AS Delimiter
FROM DSearchableFieldMap AS m JOIN DFixedField AS f ON f.Id = m.FixedFieldId
UNION ALL
SELECT m.Id, d.Name, d.ColumnName, d.Type, d.Composite, d.FieldOne, d.FieldTwo, d.Delimiter
FROM DSearchableFieldMap AS m JOIN DDefinableField AS d ON d.Id = m.DefinableFieldId
UNION ALL
SELECT m.Id, b.Name, b.ColumnName, NULL AS Type, 0 AS Composite, NULL AS FieldOne, NULL AS FieldTwo, NULL AS Delimiter
FROM DSearchableFieldMap AS m JOIN DBusinessObjectField AS b ON b.Id = m.BusinessObjectId;
GO

CREATE VIEW DSearchField_DefinableOnly_VIEW AS
SELECT m.Id, d.Name, d.ColumnName, d.Type, d.Composite, d.FieldOne, d.FieldTwo, d.Delimiter
FROM DSearchableFieldMap AS m JOIN DDefinableField AS d ON d.Id = m.DefinableFieldId;
GO

CREATE VIEW DSearchableFieldData_VIEW AS
SELECT u.Id AS UserId, ud.DepartmentId, u.ExDirectory AS RawExDirectory, u.DisplayName, u.AccountName,
    u.EmailAddress, u.Description, e.ExtensionNumber, ue.MainExtension, dep.DepartmentName,
    sfd.Forename, sfd.Surname, sfd.Title, sfd.JobFunction, sfd.Image1, sfd.Image2, sfd.Text1, sfd.Text2,
    sfd.Email1, sfd.URL1, sfd.Phone1, sfd.Date1, sfd.Date2, sfd.Boolean1
FROM DUser AS u
    LEFT OUTER JOIN DSearchableFieldData AS sfd ON sfd.UserId = u.Id
    LEFT OUTER JOIN DUserToDepartment AS ud ON ud.UserId = u.Id
    LEFT OUTER JOIN DDepartment AS dep ON dep.Id = ud.DepartmentId
    LEFT OUTER JOIN DUserExtension AS ue ON ue.UserId = u.Id
    LEFT OUTER JOIN DExtension AS e ON e.Id = ue.ExtensionId;
GO

-- the rows the program needs to run: the password policy and the system options (no licence key)
INSERT INTO DPasswordPolicy (Id, MinimumLength, History, MinimumAge, MaximumAge, UpperChar, LowerChar, NumericChar,
    NonAlphaChar, NotAccountName, NotUserName, FailureLimit, LockoutDuration)
VALUES (1, 8, 3, 0, 90, 1, 1, 1, 0, 1, 1, 5, 30);
INSERT INTO DSystemOptions (ActivationKey, SerialNumber) VALUES (NULL, NULL);
GO
