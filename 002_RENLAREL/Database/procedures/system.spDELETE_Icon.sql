CREATE PROCEDURE system.spDELETE_Icon
    @IconName NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM system.Icon WHERE IconName = @IconName)
        RETURN 404;
    DELETE FROM system.Icon WHERE IconName = @IconName;
    RETURN 200;
END
