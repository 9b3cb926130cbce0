CREATE PROCEDURE system.spDELETE_Connector
    @SourceSystemID NVARCHAR(100),
    @SourceSystemType NVARCHAR(100),
    @ModuleID NVARCHAR(100)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM system.Connector WHERE SourceSystemID = @SourceSystemID AND SourceSystemType = @SourceSystemType AND ModuleID = @ModuleID)
        RETURN 404;
    DELETE FROM system.ConnectorQuery WHERE SourceSystemID = @SourceSystemID AND SourceSystemType = @SourceSystemType AND ModuleID = @ModuleID;
    DELETE FROM system.Connector WHERE SourceSystemID = @SourceSystemID AND SourceSystemType = @SourceSystemType AND ModuleID = @ModuleID;
    RETURN 200;
END
