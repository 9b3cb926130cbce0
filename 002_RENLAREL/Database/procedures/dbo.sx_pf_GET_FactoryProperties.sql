-- the properties of a factory
CREATE PROCEDURE sx_pf_GET_FactoryProperties
    @FactoryID NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    SELECT PropertyID, PropertyName, CommentUser, CommentDev, Unit, ValueText, FormatID, ValueInt, Scale, IsROSystemProperty
    FROM planning.Property WHERE FactoryID = @FactoryID AND ProductLineID = '' AND ProductID = ''
    ORDER BY PropertyID;
    RETURN 200;
END
