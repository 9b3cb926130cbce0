-- delete a property of a product
CREATE PROCEDURE sx_pf_DELETE_ProductProperty
    @FactoryID NVARCHAR(255),
    @ProductLineID NVARCHAR(255),
    @ProductID NVARCHAR(255),
    @ProductProperty_LinkID NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM planning.Property WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID AND PropertyID = @ProductProperty_LinkID)
        RETURN 404;
    DELETE FROM planning.Property WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID AND PropertyID = @ProductProperty_LinkID;
    RETURN 200;
END
