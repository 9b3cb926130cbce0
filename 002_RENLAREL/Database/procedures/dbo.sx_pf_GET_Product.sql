CREATE PROCEDURE sx_pf_GET_Product
    @FactoryID NVARCHAR(255),
    @ProductLineID NVARCHAR(255),
    @ProductID NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM planning.Product WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID)
        RETURN 404;
    SELECT FactoryID, ProductLineID, ProductID, TimeType, NameShort, NameLong, CommentUser, CommentDev, ResponsiblePerson, ImageName, Status, Template, TemplateVersion,
        GlobalAttribute1, GlobalAttribute2, GlobalAttribute3, GlobalAttribute4, GlobalAttribute5, GlobalAttribute6, GlobalAttribute7, GlobalAttribute8, GlobalAttribute9, GlobalAttribute10, GlobalAttribute11, GlobalAttribute12, GlobalAttribute13, GlobalAttribute14, GlobalAttribute15, GlobalAttribute16, GlobalAttribute17, GlobalAttribute18, GlobalAttribute19, GlobalAttribute20, GlobalAttribute21, GlobalAttribute22, GlobalAttribute23, GlobalAttribute24, GlobalAttribute25,
        CAST('Write' AS NVARCHAR(10)) AS [Right], ReadCommentMandatory, WriteCommentMandatory
    FROM planning.Product WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID;
    RETURN 200;
END
