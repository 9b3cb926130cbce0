-- set a user's right on a factory (@ProductLineID '') or product line: 'Read', 'Write' or '' to take it away
CREATE PROCEDURE system.spPOST_UserRight
    @TargetUsername NVARCHAR(256),
    @FactoryID NVARCHAR(255),
    @ProductLineID NVARCHAR(255) = '',
    @Right NVARCHAR(10) = ''
AS
BEGIN
    SET NOCOUNT ON;
    SET @ProductLineID = COALESCE(@ProductLineID, '');
    SET @Right = COALESCE(@Right, '');
    IF COALESCE(@FactoryID, '') = '' OR LOWER(@Right) NOT IN ('', 'read', 'write')
        RETURN 400;
    IF NOT EXISTS (SELECT 1 FROM system.[User] WHERE UserName = @TargetUsername)
        RETURN 404;
    DELETE FROM system.UserRight WHERE UserName = @TargetUsername AND FactoryID = @FactoryID AND ProductLineID = @ProductLineID;
    IF @Right <> ''
        INSERT INTO system.UserRight (UserName, FactoryID, ProductLineID, [Right])
        SELECT UserName, @FactoryID, @ProductLineID, CASE WHEN LOWER(@Right) = 'read' THEN 'Read' ELSE 'Write' END
        FROM system.[User] WHERE UserName = @TargetUsername;
    RETURN 200;
END
