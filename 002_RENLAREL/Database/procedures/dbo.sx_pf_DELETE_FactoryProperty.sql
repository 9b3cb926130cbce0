-- delete a property of a factory
CREATE PROCEDURE sx_pf_DELETE_FactoryProperty
    @FactoryID NVARCHAR(255),
    @FactoryProperty_LinkID NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM planning.Property WHERE FactoryID = @FactoryID AND ProductLineID = '' AND ProductID = '' AND PropertyID = @FactoryProperty_LinkID)
        RETURN 404;
    DELETE FROM planning.Property WHERE FactoryID = @FactoryID AND ProductLineID = '' AND ProductID = '' AND PropertyID = @FactoryProperty_LinkID;
    RETURN 200;
END
