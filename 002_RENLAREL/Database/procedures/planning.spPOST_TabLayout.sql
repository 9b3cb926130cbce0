-- insert or update a tab layout; @LayoutID = '*' makes a new one (its id comes back in @OutputID); @LayoutOwner '' = public
CREATE PROCEDURE planning.spPOST_TabLayout
    @FactoryID NVARCHAR(255) = '',
    @ProductLineID NVARCHAR(255) = '',
    @TabID NVARCHAR(255),
    @LayoutID NVARCHAR(50) = '*',
    @LayoutName NVARCHAR(255) = NULL,
    @LayoutJSON NVARCHAR(MAX) = NULL,
    @OrderIndex INT = 0,
    @LayoutOwner NVARCHAR(256) = '',
    @OutputID NVARCHAR(50) = NULL OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    SET @FactoryID = COALESCE(@FactoryID, '');
    SET @ProductLineID = COALESCE(@ProductLineID, '');
    IF COALESCE(@TabID, '') = ''
        RETURN 400;
    IF COALESCE(@LayoutID, '') IN ('', '*')
        SELECT @LayoutID = CAST(COALESCE(MAX(CAST(LayoutID AS INT)), 0) + 1 AS NVARCHAR(50))
        FROM planning.TabLayout WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND TabID = @TabID;
    DELETE FROM planning.TabLayout WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND TabID = @TabID AND LayoutID = @LayoutID;
    INSERT INTO planning.TabLayout (FactoryID, ProductLineID, TabID, LayoutID, LayoutName, LayoutJSON, LayoutOwner, OrderIndex)
    VALUES (@FactoryID, @ProductLineID, @TabID, @LayoutID, @LayoutName, @LayoutJSON, COALESCE(@LayoutOwner, ''), COALESCE(@OrderIndex, 0));
    SET @OutputID = @LayoutID;
    RETURN 200;
END
