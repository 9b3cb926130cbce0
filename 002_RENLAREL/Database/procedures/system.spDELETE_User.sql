-- delete a user with its rights
CREATE PROCEDURE system.spDELETE_User
    @TargetUsername NVARCHAR(256)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM system.[User] WHERE UserName = @TargetUsername)
        RETURN 404;
    DELETE FROM system.UserRight WHERE UserName = @TargetUsername;
    DELETE FROM system.[User] WHERE UserName = @TargetUsername;
    RETURN 200;
END
