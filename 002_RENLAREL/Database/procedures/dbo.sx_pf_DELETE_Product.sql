-- delete a product with its PDT, properties, tabs and statements
CREATE PROCEDURE sx_pf_DELETE_Product
    @FactoryID NVARCHAR(255),
    @ProductLineID NVARCHAR(255),
    @ProductID NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM planning.Product WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID)
        RETURN 404;
    DELETE FROM planning.Value WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID;
    DELETE FROM planning.ValueSeries WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID;
    DELETE FROM planning.TimeID WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID;
    DELETE FROM planning.ProductRange WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID;
    DELETE FROM planning.Statement WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID;
    DELETE FROM planning.Property WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID;
    DELETE FROM planning.Tab WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID;
    DELETE FROM planning.Product WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID;
    RETURN 200;
END
