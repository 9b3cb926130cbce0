-- the result fields recorded for a connector query of a module
CREATE PROCEDURE system.spGET_ConnectorQueryFields
    @ModuleID NVARCHAR(100),
    @QueryName NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    SELECT QueryName, FieldName, FieldType FROM system.ConnectorQueryField
    WHERE ModuleID = @ModuleID AND QueryName = @QueryName
    ORDER BY OrderIndex, FieldName;
    RETURN 200;
END
