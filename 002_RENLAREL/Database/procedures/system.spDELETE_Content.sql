CREATE PROCEDURE system.spDELETE_Content
    @ModuleID NVARCHAR(100),
    @ContentID NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM system.Content WHERE ModuleID = @ModuleID AND ContentID = @ContentID)
        RETURN 404;
    DELETE FROM system.ContentVersion WHERE ModuleID = @ModuleID AND ContentID = @ContentID;
    DELETE FROM system.Content WHERE ModuleID = @ModuleID AND ContentID = @ContentID;
    RETURN 200;
END
