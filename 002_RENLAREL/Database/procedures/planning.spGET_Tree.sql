-- the planning tree: one row per product (factories and product lines without children give a row too), filtered by
-- @SearchString on the ids and short names; only the objects the user (@Username) may see, each with the user's right
-- (see sx_pf_GET_Factories and sx_pf_GET_ProductLines; a product has the right of its product line)
CREATE PROCEDURE planning.spGET_Tree
    @SearchString NVARCHAR(255) = '',
    @Username NVARCHAR(256) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @WriteAll INT = (SELECT COUNT(*) FROM system.[User] WHERE UserName = @Username AND (IsDatabaseAdmin = 1 OR IsClusterWriter = 1));
    SET @SearchString = '%' || COALESCE(@SearchString, '') || '%';
    SELECT f.FactoryID, f.NameShort AS FactoryNameShort, f.ImageName AS FactoryImageName, CAST(f.FactoryRight AS NVARCHAR(10)) AS FactoryRight,
        l.ProductLineID, l.NameShort AS ProductLineNameShort, l.ImageName AS ProductLineImageName,
        CAST(l.ProductLineRight AS NVARCHAR(10)) AS ProductLineRight,
        p.ProductID, p.NameShort AS ProductNameShort, p.ImageName AS ProductImageName,
        CAST(CASE WHEN p.ProductID IS NULL THEN NULL ELSE l.ProductLineRight END AS NVARCHAR(10)) AS ProductRight,
        p.Template AS ProductTemplate, CAST(0 AS INT) AS FileExists
    FROM (SELECT f.*, CASE WHEN @WriteAll > 0 THEN 'Write' ELSE (SELECT MAX(CASE WHEN r.ProductLineID = '' THEN r.[Right] ELSE 'Read' END)
        FROM system.UserRight r WHERE r.UserName = @Username AND r.FactoryID = f.FactoryID) END AS FactoryRight FROM planning.Factory f) f
    LEFT JOIN (SELECT l.*, CASE WHEN @WriteAll > 0 THEN 'Write' ELSE (SELECT MAX(r.[Right]) FROM system.UserRight r
        WHERE r.UserName = @Username AND r.FactoryID = l.FactoryID AND r.ProductLineID IN ('', l.ProductLineID)) END AS ProductLineRight
        FROM planning.ProductLine l) l ON l.FactoryID = f.FactoryID AND l.ProductLineRight IS NOT NULL
    LEFT JOIN planning.Product p ON p.FactoryID = l.FactoryID AND p.ProductLineID = l.ProductLineID
    WHERE f.FactoryRight IS NOT NULL AND (@SearchString = '%%'
       OR f.FactoryID LIKE @SearchString OR f.NameShort LIKE @SearchString
       OR l.ProductLineID LIKE @SearchString OR l.NameShort LIKE @SearchString
       OR p.ProductID LIKE @SearchString OR p.NameShort LIKE @SearchString)
    ORDER BY f.FactoryID, l.ProductLineID, p.ProductID;
    RETURN 200;
END
