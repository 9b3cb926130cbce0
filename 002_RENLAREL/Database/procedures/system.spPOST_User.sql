-- insert or update a user; IsDatabaseAdmin is left as it is (see tables/40-users.sql)
CREATE PROCEDURE system.spPOST_User
    @TargetUsername NVARCHAR(256),
    @FullName NVARCHAR(255) = NULL,
    @Email NVARCHAR(255) = NULL,
    @IntegrationRights NVARCHAR(20) = '',
    @IsClusterWriter BIT = 0
AS
BEGIN
    SET NOCOUNT ON;
    SET @IntegrationRights = UPPER(COALESCE(@IntegrationRights, ''));
    IF COALESCE(@TargetUsername, '') = '' OR @IntegrationRights NOT IN ('', 'DESIGNER', 'EXECUTOR')
        RETURN 400;
    IF EXISTS (SELECT 1 FROM system.[User] WHERE UserName = @TargetUsername)
        UPDATE system.[User] SET FullName = @FullName, Email = @Email, IntegrationRights = @IntegrationRights,
            IsClusterWriter = COALESCE(@IsClusterWriter, 0)
        WHERE UserName = @TargetUsername;
    ELSE
        INSERT INTO system.[User] (UserName, FullName, Email, IntegrationRights, IsClusterWriter)
        VALUES (@TargetUsername, @FullName, @Email, @IntegrationRights, COALESCE(@IsClusterWriter, 0));
    RETURN 200;
END
