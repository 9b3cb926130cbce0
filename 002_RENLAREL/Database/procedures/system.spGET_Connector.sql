-- one connector (by its key) or, without a key, all connectors
CREATE PROCEDURE system.spGET_Connector
    @SourceSystemID NVARCHAR(100) = NULL,
    @SourceSystemType NVARCHAR(100) = NULL,
    @ModuleID NVARCHAR(100) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF @SourceSystemID IS NOT NULL AND NOT EXISTS (SELECT 1 FROM system.Connector
        WHERE SourceSystemID = @SourceSystemID AND SourceSystemType = @SourceSystemType AND ModuleID = @ModuleID)
        RETURN 404;
    SELECT SourceSystemID, SourceSystemType, ModuleID, Manufacturer, ConnectorDescription, ConnectorShortDescription,
        ConnectorDescriptionURL, ConnectorVersion
    FROM system.Connector
    WHERE @SourceSystemID IS NULL
       OR (SourceSystemID = @SourceSystemID AND SourceSystemType = @SourceSystemType AND ModuleID = @ModuleID)
    ORDER BY SourceSystemID, SourceSystemType, ModuleID;
    RETURN 200;
END
