-- give a connector (and its queries) a new SourceSystemID / SourceSystemType
CREATE PROCEDURE system.spMOVE_Connector
    @SourceSystemID NVARCHAR(100),
    @SourceSystemType NVARCHAR(100),
    @ModuleID NVARCHAR(100),
    @NewSourceSystemID NVARCHAR(100),
    @NewSourceSystemType NVARCHAR(100)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM system.Connector WHERE SourceSystemID = @SourceSystemID AND SourceSystemType = @SourceSystemType AND ModuleID = @ModuleID)
        RETURN 404;
    IF COALESCE(@NewSourceSystemID, '') = '' OR COALESCE(@NewSourceSystemType, '') = ''
        RETURN 400;
    IF @NewSourceSystemID = @SourceSystemID AND @NewSourceSystemType = @SourceSystemType
        RETURN 200;
    IF EXISTS (SELECT 1 FROM system.Connector WHERE SourceSystemID = @NewSourceSystemID AND SourceSystemType = @NewSourceSystemType AND ModuleID = @ModuleID)
        RETURN 409;
    UPDATE system.ConnectorQuery SET SourceSystemID = @NewSourceSystemID, SourceSystemType = @NewSourceSystemType
    WHERE SourceSystemID = @SourceSystemID AND SourceSystemType = @SourceSystemType AND ModuleID = @ModuleID;
    UPDATE system.Connector SET SourceSystemID = @NewSourceSystemID, SourceSystemType = @NewSourceSystemType
    WHERE SourceSystemID = @SourceSystemID AND SourceSystemType = @SourceSystemType AND ModuleID = @ModuleID;
    RETURN 200;
END
