-- the value a flex action works on: a PDT cell (@ValueSeriesID, @TimeID) or a product's global attribute
-- (@GlobalAttributeNumber 1..25)
CREATE PROCEDURE sx_pf_GET_FlexAction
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
    IF NOT EXISTS (SELECT 1 FROM planning.Product WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID)
        RETURN 404;
    IF CAST(@GlobalAttributeNumber AS INT) BETWEEN 1 AND 25
    BEGIN
        DECLARE @sql NVARCHAR(MAX) = 'SELECT FactoryID, ProductLineID, ProductID, ' || @GlobalAttributeNumber || ' AS GlobalAttributeNumber, GlobalAttribute'
            || @GlobalAttributeNumber || ' AS ValueText FROM planning.Product WHERE FactoryID = ' || quote(@FactoryID)
            || ' AND ProductLineID = ' || quote(@ProductLineID) || ' AND ProductID = ' || quote(@ProductID);
        EXEC (@sql);
        RETURN 200;
    END
    SELECT FactoryID, ProductLineID, ProductID, ValueSeriesID, TimeID, ValueInt, ValueText, ValueFormula, ValueComment
    FROM planning.Value
    WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID AND ValueSeriesID = @ValueSeriesID AND TimeID = @TimeID;
    RETURN 200;
END
