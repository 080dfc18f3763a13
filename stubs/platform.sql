-- Stand-in for the host platform's tables that stubs/HostPlatform's controllers read and write.
CREATE TABLE Users (UserGuid uniqueidentifier NOT NULL PRIMARY KEY, BusinessUnitGuid uniqueidentifier NOT NULL);
CREATE TABLE BusinessUnit (BusinessUnitGuid uniqueidentifier NOT NULL PRIMARY KEY, TenantKey uniqueidentifier NOT NULL, ProduceUrl nvarchar(400) NOT NULL);
CREATE TABLE ConnectorSettingsElementType (ConnectorSettingsElementTypeId uniqueidentifier NOT NULL, ConnectorSettingsTypeId uniqueidentifier NOT NULL,
  BusinessUnitGuid uniqueidentifier NOT NULL, ElementValue nvarchar(4000) NULL);
CREATE TABLE AnswerFile (AnswerFileGuid uniqueidentifier NOT NULL PRIMARY KEY, AnswerFileId int NOT NULL, ProjectGroupGuid uniqueidentifier NOT NULL);
CREATE TABLE ProjectLog (LogGuid uniqueidentifier NOT NULL PRIMARY KEY, ProjectGroupGuid uniqueidentifier NOT NULL, UserGuid uniqueidentifier NOT NULL,
  StartTimeUtc datetime NULL, AnswerFile nvarchar(4000) NULL);
GO
