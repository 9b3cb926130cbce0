-- a factory with the user's (@Username) right on it (see sx_pf_GET_Factories); 404 where it is missing or the user has no right
CREATE PROCEDURE sx_pf_GET_Factory
    @FactoryID NVARCHAR(255),
    @Username NVARCHAR(256) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @WriteAll INT = (SELECT COUNT(*) FROM system.[User] WHERE UserName = @Username AND (IsDatabaseAdmin = 1 OR IsClusterWriter = 1));
    DECLARE @Right NVARCHAR(10);
    SELECT @Right = CASE WHEN @WriteAll > 0 THEN 'Write' ELSE (SELECT MAX(CASE WHEN r.ProductLineID = '' THEN r.[Right] ELSE 'Read' END)
        FROM system.UserRight r WHERE r.UserName = @Username AND r.FactoryID = f.FactoryID) END
    FROM planning.Factory f WHERE FactoryID = @FactoryID;
    IF @Right IS NULL
        RETURN 404;
    SELECT FactoryID, NameShort, NameLong, CommentUser, CommentDev, ResponsiblePerson, ImageName, CAST(@Right AS NVARCHAR(10)) AS [Right]
    FROM planning.Factory WHERE FactoryID = @FactoryID;
    RETURN 200;
END
