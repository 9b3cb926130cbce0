-- the planning tree: one row per product (factories and product lines without children give a row too), filtered by
-- @SearchString on the ids and short names; every object is writable (no rights are kept per object)
CREATE PROCEDURE planning.spGET_Tree
    @SearchString NVARCHAR(255) = ''
AS
BEGIN
    SET NOCOUNT ON;
    SET @SearchString = '%' || COALESCE(@SearchString, '') || '%';
    SELECT f.FactoryID, f.NameShort AS FactoryNameShort, f.ImageName AS FactoryImageName, CAST('Write' AS NVARCHAR(10)) AS FactoryRight,
        l.ProductLineID, l.NameShort AS ProductLineNameShort, l.ImageName AS ProductLineImageName,
        CAST(CASE WHEN l.ProductLineID IS NULL THEN NULL ELSE 'Write' END AS NVARCHAR(10)) AS ProductLineRight,
        p.ProductID, p.NameShort AS ProductNameShort, p.ImageName AS ProductImageName,
        CAST(CASE WHEN p.ProductID IS NULL THEN NULL ELSE 'Write' END AS NVARCHAR(10)) AS ProductRight,
        p.Template AS ProductTemplate, CAST(0 AS INT) AS FileExists
    FROM planning.Factory f
    LEFT JOIN planning.ProductLine l ON l.FactoryID = f.FactoryID
    LEFT JOIN planning.Product p ON p.FactoryID = l.FactoryID AND p.ProductLineID = l.ProductLineID
    WHERE @SearchString = '%%'
       OR f.FactoryID LIKE @SearchString OR f.NameShort LIKE @SearchString
       OR l.ProductLineID LIKE @SearchString OR l.NameShort LIKE @SearchString
       OR p.ProductID LIKE @SearchString OR p.NameShort LIKE @SearchString
    ORDER BY f.FactoryID, l.ProductLineID, p.ProductID;
    RETURN 200;
END
