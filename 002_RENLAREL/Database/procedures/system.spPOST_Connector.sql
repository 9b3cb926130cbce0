-- insert or update a connector
CREATE PROCEDURE system.spPOST_Connector
    @Manufacturer NVARCHAR(255) = NULL,
    @SourceSystemID NVARCHAR(100),
    @SourceSystemType NVARCHAR(100),
    @ModuleID NVARCHAR(100),
    @ConnectorDescription NVARCHAR(MAX) = NULL,
    @ConnectorShortDescription NVARCHAR(1000) = NULL,
    @ConnectorVersion INT = NULL,
    @ConnectorDescriptionURL NVARCHAR(1000) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF COALESCE(@SourceSystemID, '') = '' OR COALESCE(@SourceSystemType, '') = '' OR COALESCE(@ModuleID, '') = ''
        RETURN 400;
    IF EXISTS (SELECT 1 FROM system.Connector WHERE SourceSystemID = @SourceSystemID AND SourceSystemType = @SourceSystemType AND ModuleID = @ModuleID)
        UPDATE system.Connector SET Manufacturer = @Manufacturer, ConnectorDescription = @ConnectorDescription,
            ConnectorShortDescription = @ConnectorShortDescription, ConnectorVersion = COALESCE(@ConnectorVersion, ConnectorVersion),
            ConnectorDescriptionURL = @ConnectorDescriptionURL
        WHERE SourceSystemID = @SourceSystemID AND SourceSystemType = @SourceSystemType AND ModuleID = @ModuleID;
    ELSE
        INSERT INTO system.Connector (SourceSystemID, SourceSystemType, ModuleID, Manufacturer, ConnectorDescription,
            ConnectorShortDescription, ConnectorDescriptionURL, ConnectorVersion)
        VALUES (@SourceSystemID, @SourceSystemType, @ModuleID, @Manufacturer, @ConnectorDescription,
            @ConnectorShortDescription, @ConnectorDescriptionURL, COALESCE(@ConnectorVersion, 1));
    RETURN 200;
END
