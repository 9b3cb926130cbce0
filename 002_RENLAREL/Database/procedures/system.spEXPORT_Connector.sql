-- a connector with its queries: JSON in the shape of ContentServerConnectorPackage (one row, column Command),
-- or with @OutputForSqlServer = SQL/1 a script: DECLARE lines for its key (an import replaces them), then the EXEC statements
CREATE PROCEDURE system.spEXPORT_Connector
    @SourceSystemID NVARCHAR(100),
    @SourceSystemType NVARCHAR(100),
    @ModuleID NVARCHAR(100),
    @OutputForSqlServer NVARCHAR(10) = 'JSON'
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM system.Connector WHERE SourceSystemID = @SourceSystemID AND SourceSystemType = @SourceSystemType AND ModuleID = @ModuleID)
        RETURN 404;
    IF @OutputForSqlServer IN ('SQL', '1')
    BEGIN
        SELECT 'DECLARE @SourceSystemID		NVARCHAR(255)	= ' || quote(@SourceSystemID) AS Command
        UNION ALL SELECT 'DECLARE @SourceSystemType		NVARCHAR(255)	= ' || quote(@SourceSystemType)
        UNION ALL SELECT 'DECLARE @ModuleID		NVARCHAR(255)	= ' || quote(@ModuleID)
        UNION ALL
        SELECT 'EXEC system.spPOST_Connector @Manufacturer = ' || quote(Manufacturer) || ', @SourceSystemID = @SourceSystemID, @SourceSystemType = @SourceSystemType, @ModuleID = @ModuleID'
            || ', @ConnectorDescription = ' || quote(ConnectorDescription) || ', @ConnectorShortDescription = ' || quote(ConnectorShortDescription)
            || ', @ConnectorVersion = ' || ConnectorVersion || ', @ConnectorDescriptionURL = ' || quote(ConnectorDescriptionURL) || ';'
        FROM system.Connector WHERE SourceSystemID = @SourceSystemID AND SourceSystemType = @SourceSystemType AND ModuleID = @ModuleID
        UNION ALL
        SELECT 'EXEC system.spPOST_ConnectorQuery @SourceSystemID = @SourceSystemID, @SourceSystemType = @SourceSystemType, @ModuleID = @ModuleID, @QueryName = ' || quote(QueryName) || ', @QuerySQL = ' || quote(QuerySQL) || ';'
        FROM system.ConnectorQuery WHERE SourceSystemID = @SourceSystemID AND SourceSystemType = @SourceSystemType AND ModuleID = @ModuleID;
        RETURN 200;
    END
    SELECT json_object('Connector', json_array(json_object(
        'Manufacturer', c.Manufacturer, 'SourceSystemID', c.SourceSystemID, 'SourceSystemType', c.SourceSystemType, 'ModuleID', c.ModuleID,
        'ConnectorDescription', c.ConnectorDescription, 'ConnectorShortDescription', c.ConnectorShortDescription,
        'ConnectorDescriptionURL', c.ConnectorDescriptionURL, 'ConnectorVersion', c.ConnectorVersion,
        'ConnectorQueries', json((SELECT COALESCE(json_group_array(json_object('QueryName', q.QueryName, 'Query', q.QuerySQL)), '[]')
            FROM system.ConnectorQuery q
            WHERE q.SourceSystemID = c.SourceSystemID AND q.SourceSystemType = c.SourceSystemType AND q.ModuleID = c.ModuleID))
    ))) AS Command
    FROM system.Connector c
    WHERE c.SourceSystemID = @SourceSystemID AND c.SourceSystemType = @SourceSystemType AND c.ModuleID = @ModuleID;
    RETURN 200;
END
