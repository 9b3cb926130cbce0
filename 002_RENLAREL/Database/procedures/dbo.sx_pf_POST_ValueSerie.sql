-- insert or update a value series (a PDT row) of a product; @ValueSeriesNo 0 keeps an existing row's position
-- (a new one goes last)
CREATE PROCEDURE sx_pf_POST_ValueSerie
    @FactoryID NVARCHAR(255),
    @ProductLineID NVARCHAR(255),
    @ProductID NVARCHAR(255),
    @ValueSeriesID NVARCHAR(255),
    @ValueSeriesNo INT = 0,
    @NameShort NVARCHAR(255) = NULL,
    @NameLong NVARCHAR(MAX) = NULL,
    @CommentUser NVARCHAR(MAX) = NULL,
    @CommentDev NVARCHAR(MAX) = NULL,
    @ImageName NVARCHAR(255) = NULL,
    @IsNumeric INT = 1,
    @VisibilityLevel INT = 0,
    @ValueSource NVARCHAR(255) = NULL,
    @ValueListID NVARCHAR(255) = NULL,
    @ValueFormatID NVARCHAR(255) = NULL,
    @Unit NVARCHAR(50) = NULL,
    @Scale INT = 0,
    @Effect NVARCHAR(255) = NULL,
    @EffectParameter NVARCHAR(MAX) = NULL,
    @AllowZero INT = 1
AS
BEGIN
    SET NOCOUNT ON;
    IF COALESCE(@ValueSeriesID, '') = ''
        RETURN 400;
    IF NOT EXISTS (SELECT 1 FROM planning.Product WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID)
        RETURN 404;
    IF COALESCE(@ValueSeriesNo, 0) = 0
        SELECT @ValueSeriesNo = COALESCE((SELECT ValueSeriesNo FROM planning.ValueSeries WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID AND ValueSeriesID = @ValueSeriesID),
            (SELECT COALESCE(MAX(ValueSeriesNo), 0) + 1 FROM planning.ValueSeries WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID));
    DELETE FROM planning.ValueSeries WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID AND ValueSeriesID = @ValueSeriesID;
    INSERT INTO planning.ValueSeries (FactoryID, ProductLineID, ProductID, ValueSeriesID, ValueSeriesNo, NameShort, NameLong, CommentUser, CommentDev, ImageName, IsNumeric, VisibilityLevel, ValueSource, ValueListID, ValueFormatID, Unit, Scale, Effect, EffectParameter, AllowZero)
    VALUES (@FactoryID, @ProductLineID, @ProductID, @ValueSeriesID, @ValueSeriesNo, @NameShort, @NameLong, @CommentUser, @CommentDev, @ImageName,
        COALESCE(@IsNumeric, 1), COALESCE(@VisibilityLevel, 0), @ValueSource, @ValueListID, @ValueFormatID, @Unit, COALESCE(@Scale, 0), @Effect,
        @EffectParameter, COALESCE(@AllowZero, 1));
    RETURN 200;
END
