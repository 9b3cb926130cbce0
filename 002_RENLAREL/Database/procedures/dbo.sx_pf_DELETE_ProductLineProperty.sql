-- delete a property of a product line
CREATE PROCEDURE sx_pf_DELETE_ProductLineProperty
    @FactoryID NVARCHAR(255),
    @ProductLineID NVARCHAR(255),
    @ProductLineProperty_LinkID NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM planning.Property WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = '' AND PropertyID = @ProductLineProperty_LinkID)
        RETURN 404;
    DELETE FROM planning.Property WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = '' AND PropertyID = @ProductLineProperty_LinkID;
    RETURN 200;
END
