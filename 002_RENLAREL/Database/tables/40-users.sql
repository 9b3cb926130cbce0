-- users of the cluster and their rights (system schema). A user row gives access to the cluster; IntegrationRights is
-- '' (none), 'DESIGNER' or 'EXECUTOR'; a cluster writer may read and write every planning object; other users have
-- 'Read' or 'Write' rights per factory (ProductLineID '') or per product line.
-- Database administrators: IsDatabaseAdmin = 1. The app cannot grant it (system.spPOST_User leaves it as it is) and the
-- database ships with no user at all, so the first administrator is added in the cluster database with SQL, e.g.
--   INSERT INTO system.[User] (UserName, FullName, IsDatabaseAdmin) VALUES (N'DOMAIN\admin', N'Administrator', 1);
-- UserName is the name the app signs in with (the connector's @Username), compared without regard to case.

CREATE TABLE system.[User] (
    UserName NVARCHAR(256) NOT NULL COLLATE NOCASE PRIMARY KEY,
    FullName NVARCHAR(255),
    Email NVARCHAR(255),
    IntegrationRights NVARCHAR(20) NOT NULL DEFAULT '',
    IsClusterWriter BIT NOT NULL DEFAULT 0,
    IsDatabaseAdmin BIT NOT NULL DEFAULT 0
);

CREATE TABLE system.UserRight (
    UserName NVARCHAR(256) NOT NULL COLLATE NOCASE,
    FactoryID NVARCHAR(255) NOT NULL,
    ProductLineID NVARCHAR(255) NOT NULL DEFAULT '',
    [Right] NVARCHAR(10) NOT NULL,
    PRIMARY KEY (UserName, FactoryID, ProductLineID)
);
