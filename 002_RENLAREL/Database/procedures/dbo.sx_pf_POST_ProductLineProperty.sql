-- insert or replace a property of a product line
CREATE PROCEDURE sx_pf_POST_ProductLineProperty
    @FactoryID NVARCHAR(255),
    @ProductLineID NVARCHAR(255),
    @PropertyID NVARCHAR(255),
    @PropertyName NVARCHAR(255) = NULL,
    @CommentUser NVARCHAR(MAX) = NULL,
    @CommentDev NVARCHAR(MAX) = NULL,
    @Unit NVARCHAR(50) = NULL,
    @ValueText NVARCHAR(MAX) = NULL,
    @ValueInt BIGINT = 0,
    @Scale INT = 0,
    @IsROSystemProperty INT = 0,
    @FormatID NVARCHAR(255) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF COALESCE(@PropertyID, '') = ''
        RETURN 400;
    IF NOT EXISTS (SELECT 1 FROM planning.ProductLine WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID)
        RETURN 404;
    DELETE FROM planning.Property WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = '' AND PropertyID = @PropertyID;
    INSERT INTO planning.Property (FactoryID, ProductLineID, ProductID, PropertyID, PropertyName, CommentUser, CommentDev, Unit, ValueText, FormatID, ValueInt, Scale, IsROSystemProperty)
    VALUES (@FactoryID, @ProductLineID, '', @PropertyID, @PropertyName, @CommentUser, @CommentDev, @Unit, @ValueText, @FormatID, COALESCE(@ValueInt, 0), COALESCE(@Scale, 0), COALESCE(@IsROSystemProperty, 0));
    RETURN 200;
END
