-- delete a value series of a product with its values
CREATE PROCEDURE sx_pf_DELETE_ValueSerie
    @FactoryID NVARCHAR(255),
    @ProductLineID NVARCHAR(255),
    @ProductID NVARCHAR(255),
    @ValueSeriesID NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM planning.ValueSeries WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID AND ValueSeriesID = @ValueSeriesID)
        RETURN 404;
    DELETE FROM planning.Value WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID AND ValueSeriesID = @ValueSeriesID;
    DELETE FROM planning.ValueSeries WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID AND ValueSeriesID = @ValueSeriesID;
    RETURN 200;
END
