-- copy a product with its PDT, properties and tabs into a product line (its new id comes back in @OutputID)
CREATE PROCEDURE sx_pf_COPY_Product
    @SourceFactoryID NVARCHAR(255),
    @SourceProductLineID NVARCHAR(255),
    @SourceProductID NVARCHAR(255),
    @TargetFactoryID NVARCHAR(255),
    @TargetProductLineID NVARCHAR(255),
    @TargetProductID NVARCHAR(255),
    @TargetProductNameShort NVARCHAR(255) = NULL,
    @OutputID NVARCHAR(50) = NULL OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM planning.Product WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID AND ProductID = @SourceProductID)
        RETURN 404;
    IF NOT EXISTS (SELECT 1 FROM planning.ProductLine WHERE FactoryID = @TargetFactoryID AND ProductLineID = @TargetProductLineID)
        RETURN 404;
    IF COALESCE(@TargetProductID, '') = ''
        RETURN 400;
    IF EXISTS (SELECT 1 FROM planning.Product WHERE FactoryID = @TargetFactoryID AND ProductLineID = @TargetProductLineID AND ProductID = @TargetProductID)
        RETURN 409;
    CREATE TABLE #c AS SELECT * FROM planning.Product WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID AND ProductID = @SourceProductID AND ProductID <> '';
    UPDATE #c SET FactoryID = @TargetFactoryID, ProductLineID = @TargetProductLineID, ProductID = @TargetProductID;
    INSERT INTO planning.Product SELECT * FROM #c;
    DROP TABLE #c;
    CREATE TABLE #c AS SELECT * FROM planning.Property WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID AND ProductID = @SourceProductID AND ProductID <> '';
    UPDATE #c SET FactoryID = @TargetFactoryID, ProductLineID = @TargetProductLineID, ProductID = @TargetProductID;
    INSERT INTO planning.Property SELECT * FROM #c;
    DROP TABLE #c;
    CREATE TABLE #c AS SELECT * FROM planning.Tab WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID AND ProductID = @SourceProductID AND ProductID <> '';
    UPDATE #c SET FactoryID = @TargetFactoryID, ProductLineID = @TargetProductLineID, ProductID = @TargetProductID;
    INSERT INTO planning.Tab SELECT * FROM #c;
    DROP TABLE #c;
    CREATE TABLE #c AS SELECT * FROM planning.TimeID WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID AND ProductID = @SourceProductID AND ProductID <> '';
    UPDATE #c SET FactoryID = @TargetFactoryID, ProductLineID = @TargetProductLineID, ProductID = @TargetProductID;
    INSERT INTO planning.TimeID SELECT * FROM #c;
    DROP TABLE #c;
    CREATE TABLE #c AS SELECT * FROM planning.ValueSeries WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID AND ProductID = @SourceProductID AND ProductID <> '';
    UPDATE #c SET FactoryID = @TargetFactoryID, ProductLineID = @TargetProductLineID, ProductID = @TargetProductID;
    INSERT INTO planning.ValueSeries SELECT * FROM #c;
    DROP TABLE #c;
    CREATE TABLE #c AS SELECT * FROM planning.Value WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID AND ProductID = @SourceProductID AND ProductID <> '';
    UPDATE #c SET FactoryID = @TargetFactoryID, ProductLineID = @TargetProductLineID, ProductID = @TargetProductID;
    INSERT INTO planning.Value SELECT * FROM #c;
    DROP TABLE #c;
    CREATE TABLE #c AS SELECT * FROM planning.ProductRange WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID AND ProductID = @SourceProductID AND ProductID <> '';
    UPDATE #c SET FactoryID = @TargetFactoryID, ProductLineID = @TargetProductLineID, ProductID = @TargetProductID;
    INSERT INTO planning.ProductRange SELECT * FROM #c;
    DROP TABLE #c;
    IF COALESCE(@TargetProductNameShort, '') <> ''
        UPDATE planning.Product SET NameShort = @TargetProductNameShort
        WHERE FactoryID = @TargetFactoryID AND ProductLineID = @TargetProductLineID AND ProductID = @TargetProductID;
    SET @OutputID = @TargetProductID;
    RETURN 200;
END
