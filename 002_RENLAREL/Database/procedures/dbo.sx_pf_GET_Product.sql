-- a product with the user's (@Username) right on its product line (see sx_pf_GET_ProductLines); 404 where it is missing or the user has no right
CREATE PROCEDURE sx_pf_GET_Product
    @FactoryID NVARCHAR(255),
    @ProductLineID NVARCHAR(255),
    @ProductID NVARCHAR(255),
    @Username NVARCHAR(256) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @WriteAll INT = (SELECT COUNT(*) FROM system.[User] WHERE UserName = @Username AND (IsDatabaseAdmin = 1 OR IsClusterWriter = 1));
    DECLARE @Right NVARCHAR(10);
    SELECT @Right = CASE WHEN @WriteAll > 0 THEN 'Write' ELSE (SELECT MAX(r.[Right]) FROM system.UserRight r
        WHERE r.UserName = @Username AND r.FactoryID = p.FactoryID AND r.ProductLineID IN ('', p.ProductLineID)) END
    FROM planning.Product p WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID;
    IF @Right IS NULL
        RETURN 404;
    SELECT FactoryID, ProductLineID, ProductID, TimeType, NameShort, NameLong, CommentUser, CommentDev, ResponsiblePerson, ImageName, Status, Template, TemplateVersion,
        GlobalAttribute1, GlobalAttribute2, GlobalAttribute3, GlobalAttribute4, GlobalAttribute5, GlobalAttribute6, GlobalAttribute7, GlobalAttribute8, GlobalAttribute9, GlobalAttribute10, GlobalAttribute11, GlobalAttribute12, GlobalAttribute13, GlobalAttribute14, GlobalAttribute15, GlobalAttribute16, GlobalAttribute17, GlobalAttribute18, GlobalAttribute19, GlobalAttribute20, GlobalAttribute21, GlobalAttribute22, GlobalAttribute23, GlobalAttribute24, GlobalAttribute25,
        CAST(@Right AS NVARCHAR(10)) AS [Right], ReadCommentMandatory, WriteCommentMandatory
    FROM planning.Product WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID;
    RETURN 200;
END
