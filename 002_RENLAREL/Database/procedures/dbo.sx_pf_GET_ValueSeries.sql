CREATE PROCEDURE sx_pf_GET_ValueSeries
    @FactoryID NVARCHAR(255),
    @ProductLineID NVARCHAR(255),
    @ProductID NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    SELECT FactoryID, ProductLineID, ProductID, ValueSeriesID, ValueSeriesNo, NameShort, NameLong, CommentUser, CommentDev, ImageName, IsNumeric, VisibilityLevel, ValueSource, ValueListID, ValueFormatID, Unit, Scale, Effect, EffectParameter, AllowZero
    FROM planning.ValueSeries WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID ORDER BY ValueSeriesNo, ValueSeriesID;
    RETURN 200;
END
