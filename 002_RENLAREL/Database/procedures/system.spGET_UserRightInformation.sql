-- the current user's (@Username) rights: a row per factory the user has a right on (ProductLineID '') and a row per
-- product line with the user's right on it, the better of the factory's and the product line's own ('Write' over
-- 'Read'); a database administrator or cluster writer has 'Write' on every factory and product line. @FactoryID and
-- @ProductLineID narrow it to that factory or product line and its factory; empty ids widen the search
CREATE PROCEDURE system.spGET_UserRightInformation
    @FactoryID NVARCHAR(255) = '',
    @ProductLineID NVARCHAR(255) = '',
    @Username NVARCHAR(256) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @WriteAll INT = (SELECT COUNT(*) FROM system.[User] WHERE UserName = @Username AND (IsDatabaseAdmin = 1 OR IsClusterWriter = 1));
    SELECT FactoryID, ProductLineID, CAST(UserRight AS NVARCHAR(10)) AS UserRight
    FROM (
        SELECT f.FactoryID, '' AS ProductLineID, CASE WHEN @WriteAll > 0 THEN 'Write' ELSE r.[Right] END AS UserRight
        FROM planning.Factory f
        LEFT JOIN system.UserRight r ON r.UserName = @Username AND r.FactoryID = f.FactoryID AND r.ProductLineID = ''
        UNION ALL
        SELECT l.FactoryID, l.ProductLineID, CASE WHEN @WriteAll > 0 THEN 'Write' ELSE (SELECT MAX(r.[Right]) FROM system.UserRight r
            WHERE r.UserName = @Username AND r.FactoryID = l.FactoryID AND r.ProductLineID IN ('', l.ProductLineID)) END
        FROM planning.ProductLine l
    ) rights
    WHERE UserRight IS NOT NULL
        AND (COALESCE(@FactoryID, '') = '' OR FactoryID = @FactoryID)
        AND (COALESCE(@ProductLineID, '') = '' OR ProductLineID = '' OR ProductLineID = @ProductLineID)
    ORDER BY FactoryID, ProductLineID;
    RETURN 200;
END
