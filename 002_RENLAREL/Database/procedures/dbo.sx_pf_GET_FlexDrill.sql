-- the drill-down of a flex action: a value series over all time ids of the product, or a global attribute over the
-- products of the product line (filtered by @SearchString)
CREATE PROCEDURE sx_pf_GET_FlexDrill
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
    IF CAST(@GlobalAttributeNumber AS INT) BETWEEN 1 AND 25
    BEGIN
        DECLARE @sql NVARCHAR(MAX) = 'SELECT FactoryID, ProductLineID, ProductID, NameShort, GlobalAttribute' || @GlobalAttributeNumber
            || ' AS ValueText FROM planning.Product WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID'
            || ' AND (@SearchString = '''' OR ProductID LIKE ''%'' || @SearchString || ''%'' OR NameShort LIKE ''%'' || @SearchString || ''%'') ORDER BY ProductID';
        EXEC sp_executesql @sql, N'@FactoryID NVARCHAR(255), @ProductLineID NVARCHAR(255), @SearchString NVARCHAR(255)',
            @FactoryID = @FactoryID, @ProductLineID = @ProductLineID, @SearchString = COALESCE(@SearchString, '');
        RETURN 200;
    END
    SELECT FactoryID, ProductLineID, ProductID, ValueSeriesID, TimeID, ValueInt, ValueText, ValueFormula, ValueComment
    FROM planning.Value
    WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID AND ValueSeriesID = @ValueSeriesID
    ORDER BY TimeID;
    RETURN 200;
END
