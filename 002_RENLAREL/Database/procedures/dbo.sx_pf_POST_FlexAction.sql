-- a flex action's result: @FlexParameter goes into the product's global attribute (@GlobalAttributeNumber 1..25)
-- or into the PDT cell (@ValueSeriesID, @TimeID): as number when it is one, else as text
CREATE PROCEDURE sx_pf_POST_FlexAction
    @FactoryID NVARCHAR(255),
    @ProductLineID NVARCHAR(255) = NULL,
    @ProductID NVARCHAR(255) = NULL,
    @ValueSeriesID NVARCHAR(255) = NULL,
    @TimeID NVARCHAR(50) = NULL,
    @GlobalAttributeNumber NVARCHAR(10) = NULL,
    @PageType NVARCHAR(50) = NULL,
    @FlexParameter NVARCHAR(MAX) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    -- the ids arrive as text (possibly empty)
    SET @GlobalAttributeNumber = CASE WHEN @GlobalAttributeNumber GLOB '[0-9]*' THEN CAST(@GlobalAttributeNumber AS INT) ELSE 0 END;
    IF NOT EXISTS (SELECT 1 FROM planning.Product WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID)
        RETURN 404;
    IF CAST(@GlobalAttributeNumber AS INT) BETWEEN 1 AND 25
    BEGIN
        DECLARE @sql NVARCHAR(MAX) = 'UPDATE planning.Product SET GlobalAttribute' || @GlobalAttributeNumber
            || ' = @FlexParameter WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID';
        EXEC sp_executesql @sql, N'@FlexParameter NVARCHAR(MAX), @FactoryID NVARCHAR(255), @ProductLineID NVARCHAR(255), @ProductID NVARCHAR(255)',
            @FlexParameter = @FlexParameter, @FactoryID = @FactoryID, @ProductLineID = @ProductLineID, @ProductID = @ProductID;
        RETURN 200;
    END
    IF NOT EXISTS (SELECT 1 FROM planning.ValueSeries WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID AND ValueSeriesID = @ValueSeriesID)
        RETURN 404;
    DELETE FROM planning.Value WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID
        AND ValueSeriesID = @ValueSeriesID AND TimeID = @TimeID;
    INSERT INTO planning.Value (FactoryID, ProductLineID, ProductID, ValueSeriesID, TimeID, ValueInt, ValueText)
    VALUES (@FactoryID, @ProductLineID, @ProductID, @ValueSeriesID, @TimeID,
        CASE WHEN @FlexParameter GLOB '*[0-9]*' AND @FlexParameter NOT GLOB '*[^0-9.-]*' THEN CAST(@FlexParameter AS FLOAT) END,
        CASE WHEN @FlexParameter GLOB '*[0-9]*' AND @FlexParameter NOT GLOB '*[^0-9.-]*' THEN NULL ELSE @FlexParameter END);
    RETURN 200;
END
