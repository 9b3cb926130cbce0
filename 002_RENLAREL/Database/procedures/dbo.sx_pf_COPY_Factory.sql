-- copy a factory with everything below it (statements are not copied)
CREATE PROCEDURE sx_pf_COPY_Factory
    @SourceFactoryID NVARCHAR(255),
    @TargetFactoryID NVARCHAR(255),
    @TargetShortName NVARCHAR(255) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM planning.Factory WHERE FactoryID = @SourceFactoryID)
        RETURN 404;
    IF COALESCE(@TargetFactoryID, '') = ''
        RETURN 400;
    IF EXISTS (SELECT 1 FROM planning.Factory WHERE FactoryID = @TargetFactoryID)
        RETURN 409;
    CREATE TABLE #c AS SELECT * FROM planning.Factory WHERE FactoryID = @SourceFactoryID;
    UPDATE #c SET FactoryID = @TargetFactoryID;
    INSERT INTO planning.Factory SELECT * FROM #c;
    DROP TABLE #c;
    CREATE TABLE #c AS SELECT * FROM planning.ProductLine WHERE FactoryID = @SourceFactoryID;
    UPDATE #c SET FactoryID = @TargetFactoryID;
    INSERT INTO planning.ProductLine SELECT * FROM #c;
    DROP TABLE #c;
    CREATE TABLE #c AS SELECT * FROM planning.Product WHERE FactoryID = @SourceFactoryID;
    UPDATE #c SET FactoryID = @TargetFactoryID;
    INSERT INTO planning.Product SELECT * FROM #c;
    DROP TABLE #c;
    CREATE TABLE #c AS SELECT * FROM planning.Property WHERE FactoryID = @SourceFactoryID;
    UPDATE #c SET FactoryID = @TargetFactoryID;
    INSERT INTO planning.Property SELECT * FROM #c;
    DROP TABLE #c;
    CREATE TABLE #c AS SELECT * FROM planning.Tab WHERE FactoryID = @SourceFactoryID;
    UPDATE #c SET FactoryID = @TargetFactoryID;
    INSERT INTO planning.Tab SELECT * FROM #c;
    DROP TABLE #c;
    CREATE TABLE #c AS SELECT * FROM planning.TabLayout WHERE FactoryID = @SourceFactoryID;
    UPDATE #c SET FactoryID = @TargetFactoryID;
    INSERT INTO planning.TabLayout SELECT * FROM #c;
    DROP TABLE #c;
    CREATE TABLE #c AS SELECT * FROM planning.TimeID WHERE FactoryID = @SourceFactoryID;
    UPDATE #c SET FactoryID = @TargetFactoryID;
    INSERT INTO planning.TimeID SELECT * FROM #c;
    DROP TABLE #c;
    CREATE TABLE #c AS SELECT * FROM planning.ValueSeries WHERE FactoryID = @SourceFactoryID;
    UPDATE #c SET FactoryID = @TargetFactoryID;
    INSERT INTO planning.ValueSeries SELECT * FROM #c;
    DROP TABLE #c;
    CREATE TABLE #c AS SELECT * FROM planning.Value WHERE FactoryID = @SourceFactoryID;
    UPDATE #c SET FactoryID = @TargetFactoryID;
    INSERT INTO planning.Value SELECT * FROM #c;
    DROP TABLE #c;
    CREATE TABLE #c AS SELECT * FROM planning.ProductRange WHERE FactoryID = @SourceFactoryID;
    UPDATE #c SET FactoryID = @TargetFactoryID;
    INSERT INTO planning.ProductRange SELECT * FROM #c;
    DROP TABLE #c;
    IF COALESCE(@TargetShortName, '') <> ''
        UPDATE planning.Factory SET NameShort = @TargetShortName WHERE FactoryID = @TargetFactoryID;
    RETURN 200;
END
