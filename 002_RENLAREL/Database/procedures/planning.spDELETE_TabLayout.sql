CREATE PROCEDURE planning.spDELETE_TabLayout
    @Factory NVARCHAR(255) = '',
    @ProductLine NVARCHAR(255) = '',
    @TabID NVARCHAR(255),
    @TabLayoutID NVARCHAR(50)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM planning.TabLayout WHERE FactoryID = COALESCE(@Factory, '') AND ProductLineID = COALESCE(@ProductLine, '')
        AND TabID = @TabID AND LayoutID = @TabLayoutID)
        RETURN 404;
    DELETE FROM planning.TabLayout WHERE FactoryID = COALESCE(@Factory, '') AND ProductLineID = COALESCE(@ProductLine, '')
        AND TabID = @TabID AND LayoutID = @TabLayoutID;
    RETURN 200;
END
