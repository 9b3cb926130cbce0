-- what the current user (@Username) may do in the cluster: one row, all 0 and '' for a user the cluster does not know
CREATE PROCEDURE system.spGET_UserAccessRights
    @Username NVARCHAR(256) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SELECT CAST(COALESCE(MAX(IsDatabaseAdmin), 0) AS BIT) AS IsDatabaseAdmin,
        CAST(COALESCE(MAX(CASE WHEN IsClusterWriter = 1 OR IsDatabaseAdmin = 1 THEN 1 ELSE 0 END), 0) AS BIT) AS HasClusterWriteRight,
        CAST(COALESCE(MAX(IntegrationRights), '') AS NVARCHAR(20)) AS IntegrationRights
    FROM system.[User]
    WHERE UserName = @Username;
    RETURN 200;
END
