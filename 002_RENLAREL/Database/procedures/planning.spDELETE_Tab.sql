-- delete a tab; its layouts go with the last tab of that TabID in the factory / product line
CREATE PROCEDURE planning.spDELETE_Tab
    @Factory NVARCHAR(255) = '',
    @ProductLine NVARCHAR(255) = '',
    @Product NVARCHAR(255) = '',
    @TabID NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    SET @Factory = COALESCE(@Factory, '');
    SET @ProductLine = COALESCE(@ProductLine, '');
    SET @Product = COALESCE(@Product, '');
    IF NOT EXISTS (SELECT 1 FROM planning.Tab WHERE FactoryID = @Factory AND ProductLineID = @ProductLine AND ProductID = @Product AND TabID = @TabID)
        RETURN 404;
    DELETE FROM planning.Tab WHERE FactoryID = @Factory AND ProductLineID = @ProductLine AND ProductID = @Product AND TabID = @TabID;
    IF NOT EXISTS (SELECT 1 FROM planning.Tab WHERE FactoryID = @Factory AND ProductLineID = @ProductLine AND TabID = @TabID)
        DELETE FROM planning.TabLayout WHERE FactoryID = @Factory AND ProductLineID = @ProductLine AND TabID = @TabID;
    RETURN 200;
END
