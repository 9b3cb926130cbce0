-- save PDT values of a product. @ValueSeries holds the values as "[('VS',TimeID,'formula','int','text','comment')],[(...)]"
-- (quotes doubled); @Strategy 0 replaces all values of the product, 1 changes only the values given
CREATE PROCEDURE sx_pf_POST_ProductDataTableValues
    @Factory NVARCHAR(255),
    @ProductLine NVARCHAR(255),
    @Product NVARCHAR(255),
    @Strategy INT = 0,
    @ValueSeries NVARCHAR(MAX) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM planning.Product WHERE FactoryID = @Factory AND ProductLineID = @ProductLine AND ProductID = @Product)
        RETURN 404;
    CREATE TABLE #v (ValueSeriesID NVARCHAR(255), TimeID BIGINT, ValueFormula NVARCHAR(MAX), ValueInt NVARCHAR(100), ValueText NVARCHAR(MAX), ValueComment NVARCHAR(MAX));
    IF COALESCE(@ValueSeries, '') <> ''
    BEGIN
        DECLARE @sql NVARCHAR(MAX) = 'INSERT INTO #v VALUES ' + REPLACE(REPLACE(@ValueSeries, '[(', '('), ')]', ')');
        EXEC (@sql);
    END
    DELETE FROM #v WHERE COALESCE(ValueSeriesID, '') = '';
    IF @Strategy = 0
        DELETE FROM planning.Value WHERE FactoryID = @Factory AND ProductLineID = @ProductLine AND ProductID = @Product;
    ELSE
        DELETE FROM planning.Value WHERE FactoryID = @Factory AND ProductLineID = @ProductLine AND ProductID = @Product
            AND EXISTS (SELECT 1 FROM #v WHERE #v.ValueSeriesID = planning.Value.ValueSeriesID AND #v.TimeID = planning.Value.TimeID);
    INSERT INTO planning.Value (FactoryID, ProductLineID, ProductID, ValueSeriesID, TimeID, ValueInt, ValueText, ValueFormula, ValueComment)
    SELECT @Factory, @ProductLine, @Product, ValueSeriesID, TimeID, CAST(NULLIF(ValueInt, '') AS FLOAT), NULLIF(ValueText, ''),
        NULLIF(ValueFormula, ''), NULLIF(ValueComment, '')
    FROM #v WHERE COALESCE(ValueInt, '') <> '' OR COALESCE(ValueText, '') <> '' OR COALESCE(ValueFormula, '') <> '' OR COALESCE(ValueComment, '') <> '';
    DROP TABLE #v;
    RETURN 200;
END
