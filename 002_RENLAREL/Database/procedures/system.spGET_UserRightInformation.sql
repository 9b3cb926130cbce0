-- the current user's (@Username) rights on the factory @FactoryID and its product lines, or on the product line
-- @ProductLineID and its factory; empty ids widen the search (both empty: all the user's rights)
CREATE PROCEDURE system.spGET_UserRightInformation
    @FactoryID NVARCHAR(255) = '',
    @ProductLineID NVARCHAR(255) = '',
    @Username NVARCHAR(256) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SELECT FactoryID, ProductLineID, [Right] AS UserRight
    FROM system.UserRight
    WHERE UserName = @Username
        AND (COALESCE(@FactoryID, '') = '' OR FactoryID = @FactoryID)
        AND (COALESCE(@ProductLineID, '') = '' OR ProductLineID = '' OR ProductLineID = @ProductLineID)
    ORDER BY FactoryID, ProductLineID;
    RETURN 200;
END
