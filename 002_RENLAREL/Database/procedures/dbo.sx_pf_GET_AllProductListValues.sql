-- the list values a product's PDT can use: the lists of its value series, of its product line's global attributes and sxStatus
CREATE PROCEDURE sx_pf_GET_AllProductListValues
    @FactoryID NVARCHAR(255),
    @ProductLineID NVARCHAR(255),
    @ProductID NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    SELECT l.ListID, l.FormatID, l.ValueText, CAST(l.ValueInt AS FLOAT) AS ValueInt
    FROM planning.ListValue l
    WHERE l.ListID = 'sxStatus'
       OR l.ListID IN (SELECT ValueListID FROM planning.ValueSeries
                       WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID)
       OR EXISTS (SELECT 1 FROM planning.ProductLine pl WHERE pl.FactoryID = @FactoryID AND pl.ProductLineID = @ProductLineID
                  AND (l.ListID = pl.GlobalAttributeSource1 OR l.ListID = pl.GlobalAttributeSource2 OR l.ListID = pl.GlobalAttributeSource3 OR l.ListID = pl.GlobalAttributeSource4 OR l.ListID = pl.GlobalAttributeSource5 OR l.ListID = pl.GlobalAttributeSource6 OR l.ListID = pl.GlobalAttributeSource7 OR l.ListID = pl.GlobalAttributeSource8 OR l.ListID = pl.GlobalAttributeSource9 OR l.ListID = pl.GlobalAttributeSource10 OR l.ListID = pl.GlobalAttributeSource11 OR l.ListID = pl.GlobalAttributeSource12 OR l.ListID = pl.GlobalAttributeSource13 OR l.ListID = pl.GlobalAttributeSource14 OR l.ListID = pl.GlobalAttributeSource15 OR l.ListID = pl.GlobalAttributeSource16 OR l.ListID = pl.GlobalAttributeSource17 OR l.ListID = pl.GlobalAttributeSource18 OR l.ListID = pl.GlobalAttributeSource19 OR l.ListID = pl.GlobalAttributeSource20 OR l.ListID = pl.GlobalAttributeSource21 OR l.ListID = pl.GlobalAttributeSource22 OR l.ListID = pl.GlobalAttributeSource23 OR l.ListID = pl.GlobalAttributeSource24 OR l.ListID = pl.GlobalAttributeSource25))
    ORDER BY l.ListID, l.ListValueKey;
    RETURN 200;
END
