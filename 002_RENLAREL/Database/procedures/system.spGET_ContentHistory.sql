CREATE PROCEDURE system.spGET_ContentHistory
    @ModuleID NVARCHAR(100),
    @ContentID NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM system.Content WHERE ModuleID = @ModuleID AND ContentID = @ContentID)
        RETURN 404;
    SELECT ModuleID, ContentID, VersionComment, ContentSQL, Version, IsInstalled
    FROM system.ContentVersion WHERE ModuleID = @ModuleID AND ContentID = @ContentID
    ORDER BY Version DESC;
    RETURN 200;
END
