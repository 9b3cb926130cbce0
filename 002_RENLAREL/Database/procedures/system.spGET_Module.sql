CREATE PROCEDURE system.spGET_Module
    @ModuleID NVARCHAR(100)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM system.Module WHERE ModuleID = @ModuleID)
        RETURN 404;
    SELECT ModuleID, ModuleType, Description, DescriptionURL, Version, AdminRequired
    FROM system.Module WHERE ModuleID = @ModuleID;
    RETURN 200;
END
