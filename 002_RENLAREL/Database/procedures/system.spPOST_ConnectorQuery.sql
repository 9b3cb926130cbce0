-- insert or update a query of an existing connector
CREATE PROCEDURE system.spPOST_ConnectorQuery
    @SourceSystemID NVARCHAR(100),
    @SourceSystemType NVARCHAR(100),
    @ModuleID NVARCHAR(100),
    @QueryName NVARCHAR(255),
    @QuerySQL NVARCHAR(MAX) = NULL,
    @Constraint NVARCHAR(MAX) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF COALESCE(@QueryName, '') = ''
        RETURN 400;
    IF NOT EXISTS (SELECT 1 FROM system.Connector WHERE SourceSystemID = @SourceSystemID AND SourceSystemType = @SourceSystemType AND ModuleID = @ModuleID)
        RETURN 404;
    DELETE FROM system.ConnectorQuery
    WHERE SourceSystemID = @SourceSystemID AND SourceSystemType = @SourceSystemType AND ModuleID = @ModuleID AND QueryName = @QueryName;
    INSERT INTO system.ConnectorQuery (SourceSystemID, SourceSystemType, ModuleID, QueryName, QuerySQL, [Constraint])
    VALUES (@SourceSystemID, @SourceSystemType, @ModuleID, @QueryName, @QuerySQL, @Constraint);
    RETURN 200;
END
