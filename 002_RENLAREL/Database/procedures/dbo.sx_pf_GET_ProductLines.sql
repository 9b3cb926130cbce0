-- the product lines of a factory (all when @FactoryID is empty)
CREATE PROCEDURE sx_pf_GET_ProductLines
    @FactoryID NVARCHAR(255) = ''
AS
BEGIN
    SET NOCOUNT ON;
    SELECT FactoryID, ProductLineID, NameShort, NameLong, CommentUser, CommentDev, ResponsiblePerson, ImageName, DefaultTemplate, LayoutJSON, CAST('Write' AS NVARCHAR(10)) AS [Right],
        GlobalAttributeSource1, GlobalAttributeSource2, GlobalAttributeSource3, GlobalAttributeSource4, GlobalAttributeSource5, GlobalAttributeSource6, GlobalAttributeSource7, GlobalAttributeSource8, GlobalAttributeSource9, GlobalAttributeSource10, GlobalAttributeSource11, GlobalAttributeSource12, GlobalAttributeSource13, GlobalAttributeSource14, GlobalAttributeSource15, GlobalAttributeSource16, GlobalAttributeSource17, GlobalAttributeSource18, GlobalAttributeSource19, GlobalAttributeSource20, GlobalAttributeSource21, GlobalAttributeSource22, GlobalAttributeSource23, GlobalAttributeSource24, GlobalAttributeSource25,
        GlobalAttributeAlias1, GlobalAttributeAlias2, GlobalAttributeAlias3, GlobalAttributeAlias4, GlobalAttributeAlias5, GlobalAttributeAlias6, GlobalAttributeAlias7, GlobalAttributeAlias8, GlobalAttributeAlias9, GlobalAttributeAlias10, GlobalAttributeAlias11, GlobalAttributeAlias12, GlobalAttributeAlias13, GlobalAttributeAlias14, GlobalAttributeAlias15, GlobalAttributeAlias16, GlobalAttributeAlias17, GlobalAttributeAlias18, GlobalAttributeAlias19, GlobalAttributeAlias20, GlobalAttributeAlias21, GlobalAttributeAlias22, GlobalAttributeAlias23, GlobalAttributeAlias24, GlobalAttributeAlias25
    FROM planning.ProductLine WHERE COALESCE(@FactoryID, '') = '' OR FactoryID = @FactoryID
    ORDER BY FactoryID, ProductLineID;
    RETURN 200;
END
