-- delete a product line with everything below it
CREATE PROCEDURE sx_pf_DELETE_ProductLine
    @FactoryID NVARCHAR(255),
    @ProductLineID NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM planning.ProductLine WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID)
        RETURN 404;
    DELETE FROM planning.Value WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID;
    DELETE FROM planning.ValueSeries WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID;
    DELETE FROM planning.TimeID WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID;
    DELETE FROM planning.ProductRange WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID;
    DELETE FROM planning.Statement WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID;
    DELETE FROM planning.Property WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID;
    DELETE FROM planning.TabLayout WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID;
    DELETE FROM planning.Tab WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID;
    DELETE FROM planning.Product WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID;
    DELETE FROM planning.ProductLine WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID;
    RETURN 200;
END
