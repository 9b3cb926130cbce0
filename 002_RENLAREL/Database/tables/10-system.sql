-- system schema: settings, modules and their contents, connectors, actions, icons, reports, dashboards, API log.

CREATE TABLE system.Setting (
    SettingID NVARCHAR(100) NOT NULL PRIMARY KEY,
    DataTypeCODE NVARCHAR(20) NOT NULL DEFAULT 'TEXT',
    ValueInt BIGINT,
    ValueText NVARCHAR(MAX),
    ValueJSON NVARCHAR(MAX),
    ValueBinary VARBINARY(MAX),
    Modified DATETIME,
    ModifiedBy NVARCHAR(256)
);

CREATE TABLE system.Module (
    ModuleID NVARCHAR(100) NOT NULL PRIMARY KEY,
    ModuleType NVARCHAR(50),
    Description NVARCHAR(MAX),
    DescriptionURL NVARCHAR(1000),
    Version INT NOT NULL DEFAULT 1,
    AdminRequired BIT NOT NULL DEFAULT 0
);

CREATE TABLE system.Content (
    ModuleID NVARCHAR(100) NOT NULL,
    ContentID NVARCHAR(255) NOT NULL,
    ContentType NVARCHAR(50),
    TechnicalType NVARCHAR(50),
    Description NVARCHAR(MAX),
    OrderIndex INT NOT NULL DEFAULT 0,
    PRIMARY KEY (ModuleID, ContentID)
);

-- every committed version of a content; the highest Version is the current one
CREATE TABLE system.ContentVersion (
    ModuleID NVARCHAR(100) NOT NULL,
    ContentID NVARCHAR(255) NOT NULL,
    Version INT NOT NULL,
    ContentSQL NVARCHAR(MAX),
    ContentUninstallSQL NVARCHAR(MAX),
    VersionComment NVARCHAR(MAX),
    IsInstalled BIT,
    Created DATETIME,
    CreatedBy NVARCHAR(256),
    PRIMARY KEY (ModuleID, ContentID, Version)
);

CREATE TABLE system.Connector (
    SourceSystemID NVARCHAR(100) NOT NULL,
    SourceSystemType NVARCHAR(100) NOT NULL,
    ModuleID NVARCHAR(100) NOT NULL,
    Manufacturer NVARCHAR(255),
    ConnectorDescription NVARCHAR(MAX),
    ConnectorShortDescription NVARCHAR(1000),
    ConnectorDescriptionURL NVARCHAR(1000),
    ConnectorVersion INT NOT NULL DEFAULT 1,
    PRIMARY KEY (SourceSystemID, SourceSystemType, ModuleID)
);

CREATE TABLE system.ConnectorQuery (
    SourceSystemID NVARCHAR(100) NOT NULL,
    SourceSystemType NVARCHAR(100) NOT NULL,
    ModuleID NVARCHAR(100) NOT NULL,
    QueryName NVARCHAR(255) NOT NULL,
    QuerySQL NVARCHAR(MAX),
    [Constraint] NVARCHAR(MAX),
    PRIMARY KEY (SourceSystemID, SourceSystemType, ModuleID, QueryName)
);

-- the result fields of a connector query, by module and query name
CREATE TABLE system.ConnectorQueryField (
    ModuleID NVARCHAR(100) NOT NULL,
    QueryName NVARCHAR(255) NOT NULL,
    FieldName NVARCHAR(255) NOT NULL,
    FieldType NVARCHAR(100),
    OrderIndex INT NOT NULL DEFAULT 0,
    PRIMARY KEY (ModuleID, QueryName, FieldName)
);

CREATE TABLE system.Action (
    ActionID NVARCHAR(50) NOT NULL PRIMARY KEY,
    OrderIndex BIGINT NOT NULL DEFAULT 0,
    Active BIT NOT NULL DEFAULT 1,
    Name NVARCHAR(255),
    Description NVARCHAR(MAX),
    RequiresClusterWriteRights BIT NOT NULL DEFAULT 0,
    RequiresWriteRights BIT NOT NULL DEFAULT 0,
    Condition NVARCHAR(MAX),
    ListSQL NVARCHAR(MAX),
    ListLayout NVARCHAR(MAX),
    SetCellValueAsFilter BIT NOT NULL DEFAULT 0,
    ReloadListAfterChangingFilter BIT NOT NULL DEFAULT 0,
    ActionSQL NVARCHAR(MAX),
    ApplyFromField NVARCHAR(255),
    SaveBeforeAction BIT NOT NULL DEFAULT 0,
    SaveAfterAction BIT NOT NULL DEFAULT 0,
    ReloadTreeAfterAction BIT NOT NULL DEFAULT 0,
    ReloadDetailsAfterAction BIT NOT NULL DEFAULT 0
);

CREATE TABLE system.ActionLog (
    ActionLogKey INT IDENTITY(1,1),
    ExecutionUser NVARCHAR(256),
    ActionID NVARCHAR(50),
    StartLocation NVARCHAR(MAX),
    ExecutionTime DATETIME NOT NULL,
    ExecutionType NVARCHAR(50),
    ExecutionSQL NVARCHAR(MAX)
);

CREATE TABLE system.APILog (
    APILogKey INT IDENTITY(1,1),
    LogTime DATETIME NOT NULL,
    Username NVARCHAR(256),
    HttpMethod NVARCHAR(10),
    Route NVARCHAR(2000),
    StatusCode INT,
    DurationMs BIGINT
);

CREATE TABLE system.Icon (
    IconName NVARCHAR(255) NOT NULL PRIMARY KEY,
    IconNameWithExtension NVARCHAR(300),
    FileExtension NVARCHAR(20),
    FileBody VARBINARY(MAX)
);

CREATE TABLE system.Report (
    ReportKey INT IDENTITY(1,1),
    ReportID NVARCHAR(50) NOT NULL UNIQUE,
    ReportName NVARCHAR(255),
    ReportDescription NVARCHAR(MAX),
    LayoutDefinition VARBINARY(MAX)
);

CREATE TABLE system.Dashboard (
    DashboardKey INT IDENTITY(1,1),
    DashboardID NVARCHAR(50) NOT NULL UNIQUE,
    DashboardName NVARCHAR(255),
    DashboardDescription NVARCHAR(MAX),
    LayoutDefinition VARBINARY(MAX)
);
