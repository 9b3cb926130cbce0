-- the layouts of a tab: the public ones and the caller's own, or all with @ReturnAllLayouts
CREATE PROCEDURE planning.spGET_TabLayouts
    @Factory NVARCHAR(255) = '',
    @ProductLine NVARCHAR(255) = '',
    @TabID NVARCHAR(255),
    @ReturnAllLayouts BIT = 0,
    @Username NVARCHAR(256) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SELECT LayoutID, LayoutName, LayoutJSON, LayoutOwner, OrderIndex, CAST(CASE WHEN LayoutOwner = '' THEN 1 ELSE 0 END AS INT) AS IsPublicLayout
    FROM planning.TabLayout
    WHERE FactoryID = COALESCE(@Factory, '') AND ProductLineID = COALESCE(@ProductLine, '') AND TabID = @TabID
      AND (@ReturnAllLayouts = 1 OR LayoutOwner = '' OR LayoutOwner = @Username)
    ORDER BY OrderIndex, LayoutID;
    RETURN 200;
END
