-- a new user @TargetItemId with the rights of @SourceItemId (integration right, cluster writer, planning rights);
-- name and e-mail are the new user's own, the administrator flag is not copied
CREATE PROCEDURE system.spCOPY_User
    @SourceItemId NVARCHAR(256),
    @TargetItemId NVARCHAR(256) = ''
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM system.[User] WHERE UserName = @SourceItemId)
        RETURN 404;
    IF COALESCE(@TargetItemId, '') = ''
        RETURN 400;
    IF EXISTS (SELECT 1 FROM system.[User] WHERE UserName = @TargetItemId)
        RETURN 409;
    INSERT INTO system.[User] (UserName, IntegrationRights, IsClusterWriter)
    SELECT @TargetItemId, IntegrationRights, IsClusterWriter FROM system.[User] WHERE UserName = @SourceItemId;
    INSERT INTO system.UserRight (UserName, FactoryID, ProductLineID, [Right])
    SELECT @TargetItemId, FactoryID, ProductLineID, [Right] FROM system.UserRight WHERE UserName = @SourceItemId;
    RETURN 200;
END
