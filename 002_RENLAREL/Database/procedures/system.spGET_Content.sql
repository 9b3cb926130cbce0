-- the current (highest) version of a module content
CREATE PROCEDURE system.spGET_Content
    @ModuleID NVARCHAR(100),
    @ContentID NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM system.Content WHERE ModuleID = @ModuleID AND ContentID = @ContentID)
        RETURN 404;
    SELECT c.ModuleID, c.ContentID, c.ContentType, c.TechnicalType, c.Description, c.OrderIndex,
        v.Version, v.ContentSQL, v.ContentUninstallSQL, v.VersionComment, v.IsInstalled
    FROM system.Content c
    LEFT JOIN system.ContentVersion v ON v.ModuleID = c.ModuleID AND v.ContentID = c.ContentID
        AND v.Version = (SELECT MAX(w.Version) FROM system.ContentVersion w WHERE w.ModuleID = c.ModuleID AND w.ContentID = c.ContentID)
    WHERE c.ModuleID = @ModuleID AND c.ContentID = @ContentID;
    RETURN 200;
END
