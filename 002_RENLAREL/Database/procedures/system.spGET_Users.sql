-- the users of the cluster
CREATE PROCEDURE system.spGET_Users
AS
BEGIN
    SET NOCOUNT ON;
    SELECT UserName, FullName, Email, IntegrationRights, IsClusterWriter
    FROM system.[User]
    ORDER BY UserName;
    RETURN 200;
END
