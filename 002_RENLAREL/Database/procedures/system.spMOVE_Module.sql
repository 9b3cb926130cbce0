-- rename a module with its contents and their versions
CREATE PROCEDURE system.spMOVE_Module
    @Source_ModuleID NVARCHAR(100),
    @Target_ModuleID NVARCHAR(100)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM system.Module WHERE ModuleID = @Source_ModuleID)
        RETURN 404;
    IF COALESCE(@Target_ModuleID, '') = ''
        RETURN 400;
    IF @Target_ModuleID = @Source_ModuleID
        RETURN 200;
    IF EXISTS (SELECT 1 FROM system.Module WHERE ModuleID = @Target_ModuleID)
        RETURN 409;
    UPDATE system.Module SET ModuleID = @Target_ModuleID WHERE ModuleID = @Source_ModuleID;
    UPDATE system.Content SET ModuleID = @Target_ModuleID WHERE ModuleID = @Source_ModuleID;
    UPDATE system.ContentVersion SET ModuleID = @Target_ModuleID WHERE ModuleID = @Source_ModuleID;
    RETURN 200;
END
