-- all icons, or the one named @IconName (404 when there is none)
CREATE PROCEDURE system.spGET_Icons
    @IconName NVARCHAR(255) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF @IconName IS NOT NULL AND NOT EXISTS (SELECT 1 FROM system.Icon WHERE IconName = @IconName)
        RETURN 404;
    SELECT IconName, IconNameWithExtension, FileExtension, FileBody
    FROM system.Icon
    WHERE @IconName IS NULL OR IconName = @IconName
    ORDER BY IconName;
    RETURN 200;
END
