-- copy a module with its contents (their current versions, not installed)
CREATE PROCEDURE system.spCOPY_Module
    @Source_ModuleID NVARCHAR(100),
    @Target_ModuleID NVARCHAR(100),
    @Username NVARCHAR(256) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM system.Module WHERE ModuleID = @Source_ModuleID)
        RETURN 404;
    IF COALESCE(@Target_ModuleID, '') = ''
        RETURN 400;
    IF EXISTS (SELECT 1 FROM system.Module WHERE ModuleID = @Target_ModuleID)
        RETURN 409;
    INSERT INTO system.Module (ModuleID, ModuleType, Description, DescriptionURL, Version, AdminRequired)
    SELECT @Target_ModuleID, ModuleType, Description, DescriptionURL, Version, AdminRequired FROM system.Module WHERE ModuleID = @Source_ModuleID;
    INSERT INTO system.Content (ModuleID, ContentID, ContentType, TechnicalType, Description, OrderIndex)
    SELECT @Target_ModuleID, ContentID, ContentType, TechnicalType, Description, OrderIndex FROM system.Content WHERE ModuleID = @Source_ModuleID;
    INSERT INTO system.ContentVersion (ModuleID, ContentID, Version, ContentSQL, ContentUninstallSQL, VersionComment, IsInstalled, Created, CreatedBy)
    SELECT @Target_ModuleID, v.ContentID, 1, v.ContentSQL, v.ContentUninstallSQL, v.VersionComment, 0, GETUTCDATE(), @Username
    FROM system.ContentVersion v
    WHERE v.ModuleID = @Source_ModuleID
      AND v.Version = (SELECT MAX(w.Version) FROM system.ContentVersion w WHERE w.ModuleID = v.ModuleID AND w.ContentID = v.ContentID);
    RETURN 200;
END
