-- the values to choose from for a flex action, filtered by @SearchString: the list of a value series (ValueListID) or
-- of a global attribute of the product line (GlobalAttributeSourceN)
CREATE PROCEDURE sx_pf_GET_FlexList
    @FactoryID NVARCHAR(255),
    @ProductLineID NVARCHAR(255) = NULL,
    @ProductID NVARCHAR(255) = NULL,
    @ValueSeriesID NVARCHAR(255) = NULL,
    @TimeID NVARCHAR(50) = NULL,
    @GlobalAttributeNumber NVARCHAR(10) = NULL,
    @PageType NVARCHAR(50) = NULL,
    @SearchString NVARCHAR(255) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    -- the ids arrive as text (possibly empty)
    SET @GlobalAttributeNumber = CASE WHEN @GlobalAttributeNumber GLOB '[0-9]*' THEN CAST(@GlobalAttributeNumber AS INT) ELSE 0 END;
    DECLARE @ListID NVARCHAR(255);
    IF CAST(@GlobalAttributeNumber AS INT) BETWEEN 1 AND 25
    BEGIN
        DECLARE @sql NVARCHAR(MAX) = 'SELECT @ListID = GlobalAttributeSource' || @GlobalAttributeNumber
            || ' FROM planning.ProductLine WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID';
        EXEC sp_executesql @sql, N'@ListID NVARCHAR(255) OUTPUT, @FactoryID NVARCHAR(255), @ProductLineID NVARCHAR(255)',
            @ListID = @ListID OUTPUT, @FactoryID = @FactoryID, @ProductLineID = @ProductLineID;
    END
    ELSE
        SELECT @ListID = ValueListID FROM planning.ValueSeries
        WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID AND ValueSeriesID = @ValueSeriesID;
    SELECT ListID, ValueText, FormatID, ValueInt
    FROM planning.ListValue
    WHERE ListID = @ListID AND (COALESCE(@SearchString, '') = '' OR ValueText LIKE '%' || @SearchString || '%')
    ORDER BY ListValueKey;
    RETURN 200;
END
