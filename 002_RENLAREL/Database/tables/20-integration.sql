-- integration: pipelines, their steps and schedules, execution logs, data sources, emails (system schema),
-- companies of the data sources (global schema), post-bulk-load transfers (agent schema); the integration schema holds
-- the tables that ETL steps load (integration.t<ModuleID>_<QueryName>), made with their connectors.
-- Ids the procedures generate are numbers kept as text ('*' asks for a new one).

CREATE SCHEMA global;
CREATE SCHEMA agent;
CREATE SCHEMA integration;

CREATE TABLE system.Pipeline (
    PipelineID NVARCHAR(50) NOT NULL PRIMARY KEY,
    PipelineName NVARCHAR(255),
    PipelineDescription NVARCHAR(MAX),
    PipelineDescriptionIconColor NVARCHAR(50),
    EmailNotificationCODE NVARCHAR(50),
    OrderOfDisplay INT NOT NULL DEFAULT 0
);

CREATE TABLE system.PipelineStep (
    PipelineID NVARCHAR(50) NOT NULL,
    StepID NVARCHAR(50) NOT NULL,
    StepName NVARCHAR(255),
    StepDescription NVARCHAR(MAX),
    StepDataSourceID NVARCHAR(50),
    RunConditionCODE NVARCHAR(50),
    OrderOfExecution INT NOT NULL DEFAULT 0,
    TimeExecutionLimit INT,
    Active BIT NOT NULL DEFAULT 1,
    StepCompanyIDsJSON NVARCHAR(MAX),
    StepDetailsJSON NVARCHAR(MAX),
    PRIMARY KEY (PipelineID, StepID)
);

CREATE TABLE system.PipelineSchedule (
    PipelineID NVARCHAR(50) NOT NULL,
    ScheduleID NVARCHAR(50) NOT NULL,
    ScheduleName NVARCHAR(255),
    ScheduleDescription NVARCHAR(MAX),
    ScheduleDetailsJSON NVARCHAR(MAX),
    Active BIT NOT NULL DEFAULT 1,
    PRIMARY KEY (PipelineID, ScheduleID)
);

-- one row per pipeline execution (StepID '') and one per step of it
CREATE TABLE system.PipelineLog (
    ExecutionID NVARCHAR(50) NOT NULL,
    StepID NVARCHAR(50) NOT NULL DEFAULT '',
    PipelineID NVARCHAR(50),
    PipelineName NVARCHAR(255),
    ExecutionServerName NVARCHAR(255),
    StatusCODE NVARCHAR(50),
    StartedBy NVARCHAR(256),
    StartTime DATETIME,
    EndTime DATETIME,
    PRIMARY KEY (ExecutionID, StepID)
);

-- the messages a step writes while it runs
CREATE TABLE system.PipelineStepLog (
    PipelineStepLogKey INT IDENTITY(1,1),
    ExecutionID NVARCHAR(50) NOT NULL,
    PipelineID NVARCHAR(50),
    StepID NVARCHAR(50),
    LogTime DATETIME NOT NULL,
    LogLevelCODE NVARCHAR(20),
    LogMessage NVARCHAR(MAX)
);

CREATE TABLE system.Datasource (
    DataSourceID NVARCHAR(50) NOT NULL PRIMARY KEY,
    DataSourceName NVARCHAR(255),
    SourceType NVARCHAR(50),
    ConnectionValuesJSON NVARCHAR(MAX)
);

CREATE TABLE system.Email (
    EmailID NVARCHAR(50) NOT NULL PRIMARY KEY,
    EmailSubject NVARCHAR(1000),
    EmailText NVARCHAR(MAX),
    EmailRecipients NVARCHAR(MAX),
    EmailAttachments NVARCHAR(MAX),
    EmailStatusCODE NVARCHAR(20),
    SourceTypeCODE NVARCHAR(50),
    SourceID NVARCHAR(50),
    CreationDate DATETIME,
    PostDate DATETIME
);

CREATE TABLE global.Company (
    DataSourceID NVARCHAR(50) NOT NULL,
    CompanyID NVARCHAR(50) NOT NULL,
    CompanyName NVARCHAR(255),
    Description NVARCHAR(MAX),
    FinancialYearBegin INT,
    ChartsOfAccountsID NVARCHAR(50),
    AccountLength INT,
    Currency NVARCHAR(10),
    CustomValuesJSON NVARCHAR(MAX),
    CustomValuesJSONUser NVARCHAR(MAX),
    OwnerCODE NVARCHAR(50),
    CompanyIDResult NVARCHAR(50),
    MappingPriority INT,
    PRIMARY KEY (DataSourceID, CompanyID)
);

-- every post-bulk-load transfer: which module, for which companies, by whom
CREATE TABLE agent.PostBulkloadLog (
    PostBulkloadLogKey INT IDENTITY(1,1),
    ModuleID NVARCHAR(100),
    CompanyKeys NVARCHAR(MAX),
    LoadTime DATETIME NOT NULL,
    LoadedBy NVARCHAR(256)
);

-- the companies the Companies module's sync agent (agent.pSync_Companies) has provided to its subscribers, by company key
CREATE TABLE agent.CompanySync (
    CompanyKey NVARCHAR(101) NOT NULL PRIMARY KEY,
    CompanyName NVARCHAR(255),
    ProvidedAt DATETIME NOT NULL,
    ProvidedBy NVARCHAR(256)
);
