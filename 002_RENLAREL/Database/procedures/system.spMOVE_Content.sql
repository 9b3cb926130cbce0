-- rename a module content with all its versions
CREATE PROCEDURE system.spMOVE_Content
    @ModuleID NVARCHAR(100),
    @Source_ContentID NVARCHAR(255),
    @Target_ContentID NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM system.Content WHERE ModuleID = @ModuleID AND ContentID = @Source_ContentID)
        RETURN 404;
    IF COALESCE(@Target_ContentID, '') = ''
        RETURN 400;
    IF @Target_ContentID = @Source_ContentID
        RETURN 200;
    IF EXISTS (SELECT 1 FROM system.Content WHERE ModuleID = @ModuleID AND ContentID = @Target_ContentID)
        RETURN 409;
    UPDATE system.Content SET ContentID = @Target_ContentID WHERE ModuleID = @ModuleID AND ContentID = @Source_ContentID;
    UPDATE system.ContentVersion SET ContentID = @Target_ContentID WHERE ModuleID = @ModuleID AND ContentID = @Source_ContentID;
    RETURN 200;
END
