-- copy a module content (its current version, not installed) into a module under a new ContentID
CREATE PROCEDURE system.spCOPY_Content
    @Source_ModuleID NVARCHAR(100),
    @Source_ContentID NVARCHAR(255),
    @Target_ModuleID NVARCHAR(100),
    @Target_ContentID NVARCHAR(255),
    @Username NVARCHAR(256) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM system.Content WHERE ModuleID = @Source_ModuleID AND ContentID = @Source_ContentID)
        RETURN 404;
    IF NOT EXISTS (SELECT 1 FROM system.Module WHERE ModuleID = @Target_ModuleID)
        RETURN 404;
    IF COALESCE(@Target_ContentID, '') = ''
        RETURN 400;
    IF EXISTS (SELECT 1 FROM system.Content WHERE ModuleID = @Target_ModuleID AND ContentID = @Target_ContentID)
        RETURN 409;
    INSERT INTO system.Content (ModuleID, ContentID, ContentType, TechnicalType, Description, OrderIndex)
    SELECT @Target_ModuleID, @Target_ContentID, ContentType, TechnicalType, Description,
        (SELECT COALESCE(MAX(OrderIndex), 0) + 1 FROM system.Content WHERE ModuleID = @Target_ModuleID)
    FROM system.Content WHERE ModuleID = @Source_ModuleID AND ContentID = @Source_ContentID;
    INSERT INTO system.ContentVersion (ModuleID, ContentID, Version, ContentSQL, ContentUninstallSQL, VersionComment, IsInstalled, Created, CreatedBy)
    SELECT @Target_ModuleID, @Target_ContentID, 1, ContentSQL, ContentUninstallSQL, VersionComment, 0, GETUTCDATE(), @Username
    FROM system.ContentVersion WHERE ModuleID = @Source_ModuleID AND ContentID = @Source_ContentID
    ORDER BY Version DESC LIMIT 1;
    RETURN 200;
END
