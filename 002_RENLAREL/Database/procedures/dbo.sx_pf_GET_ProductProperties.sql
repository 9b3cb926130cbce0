-- the properties of a product
CREATE PROCEDURE sx_pf_GET_ProductProperties
    @FactoryID NVARCHAR(255),
    @ProductLineID NVARCHAR(255),
    @ProductID NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    SELECT PropertyID, PropertyName, CommentUser, CommentDev, Unit, ValueText, FormatID, ValueInt, Scale, IsROSystemProperty
    FROM planning.Property WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID
    ORDER BY PropertyID;
    RETURN 200;
END
