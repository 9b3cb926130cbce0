CREATE PROCEDURE system.spDELETE_Module
    @ModuleID NVARCHAR(100)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM system.Module WHERE ModuleID = @ModuleID)
        RETURN 404;
    DELETE FROM system.ContentVersion WHERE ModuleID = @ModuleID;
    DELETE FROM system.Content WHERE ModuleID = @ModuleID;
    DELETE FROM system.Module WHERE ModuleID = @ModuleID;
    RETURN 200;
END
