-- database and current-user information rows up to @InfoLevel (0 user, 1 database, 2 roles), read by ConfigurationService:
-- CU01 active user (a user that system.User holds; 'SQL' or none stands for the app's own login, which the database
-- knows) / administrator (the login is sa), CU10 database roles, C01 name, C02 description, C03 version, C04 tile
-- logo, C05 maintenance mode, C06 scheduler owner, C10 users active in the API log during the last hour
CREATE PROCEDURE system.spGET_DBInfo
    @Username NVARCHAR(256) = NULL,
    @InfoLevel INT = 2
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @IsAdmin INT = CASE WHEN SUSER_SNAME() = 'sa' THEN 1 ELSE 0 END;
    SELECT CAST(RowKey AS BIGINT) AS RowKey, PropertyID, PropertyName, CAST(InfoLevel AS INT) AS InfoLevel,
        CAST(ValueInt AS BIGINT) AS ValueInt, CAST(NULL AS MONEY) AS ValueMoney, CAST(ValueText AS NVARCHAR(MAX)) AS ValueText,
        CAST(NULL AS DATETIME) AS ValueDatetime, CAST(ValueBinary AS VARBINARY(MAX)) AS ValueBinary
    FROM (
        SELECT 1 AS RowKey, 'CU01' AS PropertyID, 'IsActiveUser' AS PropertyName, 0 AS InfoLevel,
            CASE WHEN COALESCE(@Username, 'SQL') = 'SQL' OR EXISTS (SELECT 1 FROM system.[User] WHERE UserName = @Username) THEN 1 ELSE 0 END AS ValueInt, COALESCE(@Username, SUSER_SNAME()) AS ValueText, NULL AS ValueBinary
        UNION ALL SELECT 2, 'CU01', 'IsAdministrator', 1, @IsAdmin, COALESCE(@Username, SUSER_SNAME()), NULL
        UNION ALL SELECT 3, 'CU10', 'DatabaseRoles', 2, NULL, CASE WHEN @IsAdmin = 1 THEN 'db_owner' ELSE 'public' END, NULL
        UNION ALL SELECT 4, 'C01', 'ClusterName', 1, NULL, COALESCE((SELECT ValueText FROM system.Setting WHERE SettingID = 'ClusterName'), DB_NAME()), NULL
        UNION ALL SELECT 5, 'C02', 'ClusterDescription', 1, NULL, (SELECT ValueText FROM system.Setting WHERE SettingID = 'ClusterDescription'), NULL
        UNION ALL SELECT 6, 'C03', 'RenlarelCoreVersion', 1, NULL, (SELECT COALESCE(ValueText, CAST(ValueInt AS NVARCHAR(50))) FROM system.Setting WHERE SettingID = 'DBVersion'), NULL
        UNION ALL SELECT 7, 'C04', 'ClusterTileLogo', 1, NULL, NULL, (SELECT ValueBinary FROM system.Setting WHERE SettingID = 'ClusterTileLogo')
        UNION ALL SELECT 8, 'C05', 'MaintenanceMode', 1, COALESCE((SELECT ValueInt FROM system.Setting WHERE SettingID = 'MaintenanceMode'), 0), NULL, NULL
        UNION ALL SELECT 9, 'C06', 'SchedulerOwner', 1, NULL, (SELECT ValueText FROM system.Setting WHERE SettingID = 'IntegrationPreferencesSchedulerOwnerServer'), NULL
        UNION ALL SELECT 10, 'C10', 'ActiveUsers', 1, (SELECT COUNT(DISTINCT Username) FROM system.APILog WHERE LogTime >= DATEADD(hour, -1, GETUTCDATE())), NULL, NULL
    ) i
    WHERE InfoLevel <= COALESCE(@InfoLevel, 2)
    ORDER BY RowKey;
    RETURN 200;
END
