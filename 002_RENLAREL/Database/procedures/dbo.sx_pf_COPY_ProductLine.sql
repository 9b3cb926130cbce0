-- copy a product line with everything below it into a factory (statements are not copied)
CREATE PROCEDURE sx_pf_COPY_ProductLine
    @SourceFactoryID NVARCHAR(255),
    @SourceProductLineID NVARCHAR(255),
    @TargetFactoryID NVARCHAR(255),
    @TargetProductLineID NVARCHAR(255),
    @TargetProductLineName NVARCHAR(255) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM planning.ProductLine WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID)
        RETURN 404;
    IF NOT EXISTS (SELECT 1 FROM planning.Factory WHERE FactoryID = @TargetFactoryID)
        RETURN 404;
    IF COALESCE(@TargetProductLineID, '') = ''
        RETURN 400;
    IF EXISTS (SELECT 1 FROM planning.ProductLine WHERE FactoryID = @TargetFactoryID AND ProductLineID = @TargetProductLineID)
        RETURN 409;
    CREATE TABLE #c AS SELECT * FROM planning.ProductLine WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID AND ProductLineID <> '';
    UPDATE #c SET FactoryID = @TargetFactoryID, ProductLineID = @TargetProductLineID;
    INSERT INTO planning.ProductLine SELECT * FROM #c;
    DROP TABLE #c;
    CREATE TABLE #c AS SELECT * FROM planning.Product WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID AND ProductLineID <> '';
    UPDATE #c SET FactoryID = @TargetFactoryID, ProductLineID = @TargetProductLineID;
    INSERT INTO planning.Product SELECT * FROM #c;
    DROP TABLE #c;
    CREATE TABLE #c AS SELECT * FROM planning.Property WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID AND ProductLineID <> '';
    UPDATE #c SET FactoryID = @TargetFactoryID, ProductLineID = @TargetProductLineID;
    INSERT INTO planning.Property SELECT * FROM #c;
    DROP TABLE #c;
    CREATE TABLE #c AS SELECT * FROM planning.Tab WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID AND ProductLineID <> '';
    UPDATE #c SET FactoryID = @TargetFactoryID, ProductLineID = @TargetProductLineID;
    INSERT INTO planning.Tab SELECT * FROM #c;
    DROP TABLE #c;
    CREATE TABLE #c AS SELECT * FROM planning.TabLayout WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID AND ProductLineID <> '';
    UPDATE #c SET FactoryID = @TargetFactoryID, ProductLineID = @TargetProductLineID;
    INSERT INTO planning.TabLayout SELECT * FROM #c;
    DROP TABLE #c;
    CREATE TABLE #c AS SELECT * FROM planning.TimeID WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID AND ProductLineID <> '';
    UPDATE #c SET FactoryID = @TargetFactoryID, ProductLineID = @TargetProductLineID;
    INSERT INTO planning.TimeID SELECT * FROM #c;
    DROP TABLE #c;
    CREATE TABLE #c AS SELECT * FROM planning.ValueSeries WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID AND ProductLineID <> '';
    UPDATE #c SET FactoryID = @TargetFactoryID, ProductLineID = @TargetProductLineID;
    INSERT INTO planning.ValueSeries SELECT * FROM #c;
    DROP TABLE #c;
    CREATE TABLE #c AS SELECT * FROM planning.Value WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID AND ProductLineID <> '';
    UPDATE #c SET FactoryID = @TargetFactoryID, ProductLineID = @TargetProductLineID;
    INSERT INTO planning.Value SELECT * FROM #c;
    DROP TABLE #c;
    CREATE TABLE #c AS SELECT * FROM planning.ProductRange WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID AND ProductLineID <> '';
    UPDATE #c SET FactoryID = @TargetFactoryID, ProductLineID = @TargetProductLineID;
    INSERT INTO planning.ProductRange SELECT * FROM #c;
    DROP TABLE #c;
    IF COALESCE(@TargetProductLineName, '') <> ''
        UPDATE planning.ProductLine SET NameShort = @TargetProductLineName WHERE FactoryID = @TargetFactoryID AND ProductLineID = @TargetProductLineID;
    RETURN 200;
END
