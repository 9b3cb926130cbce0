-- the factories the user (@Username) may see, each with the user's right on it: 'Write' for a database administrator or
-- cluster writer, else the user's right on the factory, or 'Read' where the user has rights on some of its product lines only
DECLARE @WriteAll INT = (SELECT COUNT(*) FROM system.[User] WHERE UserName = @Username AND (IsDatabaseAdmin = 1 OR IsClusterWriter = 1));
SELECT FactoryID, NameShort, NameLong, CommentUser, CommentDev, ResponsiblePerson, ImageName, CAST([Right] AS NVARCHAR(10)) AS [Right]
FROM (
    SELECT f.*, CASE WHEN @WriteAll > 0 THEN 'Write' ELSE (SELECT MAX(CASE WHEN r.ProductLineID = '' THEN r.[Right] ELSE 'Read' END)
        FROM system.UserRight r WHERE r.UserName = @Username AND r.FactoryID = f.FactoryID) END AS [Right]
    FROM planning.Factory f
) f
WHERE [Right] IS NOT NULL
ORDER BY FactoryID;
RETURN 200;
