-- insert or update a module content. A first post makes version 1; @IsInstalled = 0 with a changed ContentSQL
-- commits a new version; otherwise the current version is updated (@IsInstalled = 1: installed, older versions not).
CREATE PROCEDURE system.spPOST_Content
    @ModuleID NVARCHAR(100),
    @ContentID NVARCHAR(255),
    @ContentType NVARCHAR(50) = NULL,
    @TechnicalType NVARCHAR(50) = NULL,
    @Description NVARCHAR(MAX) = NULL,
    @OrderIndex INT = NULL,
    @ContentSQL NVARCHAR(MAX) = NULL,
    @ContentUninstallSQL NVARCHAR(MAX) = NULL,
    @VersionComment NVARCHAR(MAX) = NULL,
    @IsInstalled BIT = NULL,
    @Username NVARCHAR(256) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF COALESCE(@ContentID, '') = ''
        RETURN 400;
    IF NOT EXISTS (SELECT 1 FROM system.Module WHERE ModuleID = @ModuleID)
        RETURN 404;
    IF EXISTS (SELECT 1 FROM system.Content WHERE ModuleID = @ModuleID AND ContentID = @ContentID)
        UPDATE system.Content SET ContentType = COALESCE(@ContentType, ContentType), TechnicalType = COALESCE(@TechnicalType, TechnicalType),
            Description = COALESCE(@Description, Description), OrderIndex = COALESCE(@OrderIndex, OrderIndex)
        WHERE ModuleID = @ModuleID AND ContentID = @ContentID;
    ELSE
        INSERT INTO system.Content (ModuleID, ContentID, ContentType, TechnicalType, Description, OrderIndex)
        VALUES (@ModuleID, @ContentID, @ContentType, @TechnicalType, @Description, COALESCE(@OrderIndex, 0));

    DECLARE @Version INT;
    DECLARE @CurrentSQL NVARCHAR(MAX);
    SELECT @Version = MAX(Version) FROM system.ContentVersion WHERE ModuleID = @ModuleID AND ContentID = @ContentID;
    IF @Version IS NULL
    BEGIN
        INSERT INTO system.ContentVersion (ModuleID, ContentID, Version, ContentSQL, ContentUninstallSQL, VersionComment, IsInstalled, Created, CreatedBy)
        VALUES (@ModuleID, @ContentID, 1, @ContentSQL, @ContentUninstallSQL, @VersionComment, @IsInstalled, GETUTCDATE(), @Username);
        RETURN 200;
    END
    SELECT @CurrentSQL = ContentSQL FROM system.ContentVersion WHERE ModuleID = @ModuleID AND ContentID = @ContentID AND Version = @Version;
    IF @IsInstalled = 0 AND @ContentSQL IS NOT NULL AND @ContentSQL <> COALESCE(@CurrentSQL, '')
    BEGIN
        INSERT INTO system.ContentVersion (ModuleID, ContentID, Version, ContentSQL, ContentUninstallSQL, VersionComment, IsInstalled, Created, CreatedBy)
        VALUES (@ModuleID, @ContentID, @Version + 1, @ContentSQL, @ContentUninstallSQL, @VersionComment, 0, GETUTCDATE(), @Username);
        RETURN 200;
    END
    UPDATE system.ContentVersion SET ContentSQL = COALESCE(@ContentSQL, ContentSQL), ContentUninstallSQL = COALESCE(@ContentUninstallSQL, ContentUninstallSQL),
        VersionComment = COALESCE(@VersionComment, VersionComment), IsInstalled = COALESCE(@IsInstalled, IsInstalled)
    WHERE ModuleID = @ModuleID AND ContentID = @ContentID AND Version = @Version;
    IF @IsInstalled = 1
        UPDATE system.ContentVersion SET IsInstalled = 0 WHERE ModuleID = @ModuleID AND ContentID = @ContentID AND Version < @Version;
    RETURN 200;
END
