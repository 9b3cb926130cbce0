-- give a value series of a product (and its values) a new id
CREATE PROCEDURE sx_pf_MOVE_ValueSerie
    @FactoryID NVARCHAR(255),
    @ProductLineID NVARCHAR(255),
    @ProductID NVARCHAR(255),
    @SourceValueSerieID NVARCHAR(255),
    @TargetValueSerieID NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM planning.ValueSeries WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID AND ValueSeriesID = @SourceValueSerieID)
        RETURN 404;
    IF COALESCE(@TargetValueSerieID, '') = ''
        RETURN 400;
    IF EXISTS (SELECT 1 FROM planning.ValueSeries WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID AND ValueSeriesID = @TargetValueSerieID)
        RETURN 409;
    UPDATE planning.ValueSeries SET ValueSeriesID = @TargetValueSerieID WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID AND ValueSeriesID = @SourceValueSerieID;
    UPDATE planning.Value SET ValueSeriesID = @TargetValueSerieID WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID AND ValueSeriesID = @SourceValueSerieID;
    RETURN 200;
END
