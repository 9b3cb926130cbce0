-- delete a factory with everything below it
CREATE PROCEDURE sx_pf_DELETE_Factory
    @FactoryID NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM planning.Factory WHERE FactoryID = @FactoryID)
        RETURN 404;
    DELETE FROM planning.Value WHERE FactoryID = @FactoryID;
    DELETE FROM planning.ValueSeries WHERE FactoryID = @FactoryID;
    DELETE FROM planning.TimeID WHERE FactoryID = @FactoryID;
    DELETE FROM planning.ProductRange WHERE FactoryID = @FactoryID;
    DELETE FROM planning.Statement WHERE FactoryID = @FactoryID;
    DELETE FROM planning.Property WHERE FactoryID = @FactoryID;
    DELETE FROM planning.TabLayout WHERE FactoryID = @FactoryID;
    DELETE FROM planning.Tab WHERE FactoryID = @FactoryID;
    DELETE FROM planning.Product WHERE FactoryID = @FactoryID;
    DELETE FROM planning.ProductLine WHERE FactoryID = @FactoryID;
    DELETE FROM planning.Factory WHERE FactoryID = @FactoryID;
    RETURN 200;
END
