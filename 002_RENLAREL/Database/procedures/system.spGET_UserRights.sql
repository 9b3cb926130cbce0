-- the planning rights of a user: each factory (ProductLineID '') and product line with the user's right ('' = none);
-- an empty @TargetUsername gives the rights kept for all users
CREATE PROCEDURE system.spGET_UserRights
    @TargetUsername NVARCHAR(256) = ''
AS
BEGIN
    SET NOCOUNT ON;
    IF COALESCE(@TargetUsername, '') = ''
    BEGIN
        SELECT UserName, FactoryID, ProductLineID, [Right] FROM system.UserRight ORDER BY UserName, FactoryID, ProductLineID;
        RETURN 200;
    END
    IF NOT EXISTS (SELECT 1 FROM system.[User] WHERE UserName = @TargetUsername)
        RETURN 404;
    SELECT u.UserName, o.FactoryID, o.ProductLineID, CAST(COALESCE(r.[Right], '') AS NVARCHAR(10)) AS [Right]
    FROM system.[User] u
    CROSS JOIN (SELECT FactoryID, '' AS ProductLineID FROM planning.Factory
        UNION SELECT FactoryID, ProductLineID FROM planning.ProductLine
        UNION SELECT FactoryID, ProductLineID FROM system.UserRight WHERE UserName = @TargetUsername) o
    LEFT JOIN system.UserRight r ON r.UserName = u.UserName AND r.FactoryID = o.FactoryID AND r.ProductLineID = o.ProductLineID
    WHERE u.UserName = @TargetUsername
    ORDER BY o.FactoryID, o.ProductLineID;
    RETURN 200;
END
