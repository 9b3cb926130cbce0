CREATE PROCEDURE system.spGET_ConnectorQuery
    @SourceSystemID NVARCHAR(100),
    @SourceSystemType NVARCHAR(100),
    @ModuleID NVARCHAR(100),
    @QueryName NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM system.ConnectorQuery WHERE SourceSystemID = @SourceSystemID AND SourceSystemType = @SourceSystemType
        AND ModuleID = @ModuleID AND QueryName = @QueryName)
        RETURN 404;
    SELECT SourceSystemID, SourceSystemType, ModuleID, QueryName, QuerySQL
    FROM system.ConnectorQuery
    WHERE SourceSystemID = @SourceSystemID AND SourceSystemType = @SourceSystemType AND ModuleID = @ModuleID AND QueryName = @QueryName;
    RETURN 200;
END
