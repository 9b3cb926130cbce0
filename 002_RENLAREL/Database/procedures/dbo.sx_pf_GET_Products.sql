-- the products of a product line (all of the factory when @ProductLineID is empty, all when both are) that the user
-- (@Username) may see, each with the user's right on its product line (see sx_pf_GET_ProductLines)
CREATE PROCEDURE sx_pf_GET_Products
    @FactoryID NVARCHAR(255) = '',
    @ProductLineID NVARCHAR(255) = '',
    @Username NVARCHAR(256) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @WriteAll INT = (SELECT COUNT(*) FROM system.[User] WHERE UserName = @Username AND (IsDatabaseAdmin = 1 OR IsClusterWriter = 1));
    SELECT FactoryID, ProductLineID, ProductID, TimeType, NameShort, NameLong, CommentUser, CommentDev, ResponsiblePerson, ImageName, Status, Template, TemplateVersion,
        GlobalAttribute1, GlobalAttribute2, GlobalAttribute3, GlobalAttribute4, GlobalAttribute5, GlobalAttribute6, GlobalAttribute7, GlobalAttribute8, GlobalAttribute9, GlobalAttribute10, GlobalAttribute11, GlobalAttribute12, GlobalAttribute13, GlobalAttribute14, GlobalAttribute15, GlobalAttribute16, GlobalAttribute17, GlobalAttribute18, GlobalAttribute19, GlobalAttribute20, GlobalAttribute21, GlobalAttribute22, GlobalAttribute23, GlobalAttribute24, GlobalAttribute25,
        CAST([Right] AS NVARCHAR(10)) AS [Right], ReadCommentMandatory, WriteCommentMandatory
    FROM (SELECT p.*, CASE WHEN @WriteAll > 0 THEN 'Write' ELSE (SELECT MAX(r.[Right]) FROM system.UserRight r
        WHERE r.UserName = @Username AND r.FactoryID = p.FactoryID AND r.ProductLineID IN ('', p.ProductLineID)) END AS [Right]
        FROM planning.Product p
        WHERE (COALESCE(@FactoryID, '') = '' OR FactoryID = @FactoryID) AND (COALESCE(@ProductLineID, '') = '' OR ProductLineID = @ProductLineID)) p
    WHERE [Right] IS NOT NULL
    ORDER BY FactoryID, ProductLineID, ProductID;
    RETURN 200;
END
