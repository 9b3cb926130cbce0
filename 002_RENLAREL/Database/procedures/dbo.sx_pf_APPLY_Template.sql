-- apply a template product to the products listed in the caller's #t (FactoryID, ProductLineID, ProductID): its value
-- series (matched by id, or by short name with the flag) and time ids; each product's template becomes the template product
CREATE PROCEDURE sx_pf_APPLY_Template
    @TemplateFactoryID NVARCHAR(255),
    @TemplateProductLineID NVARCHAR(255),
    @TemplateProductID NVARCHAR(255),
    @CompareByNameInsteadOfIDFlag INT = 0
AS
BEGIN
    SET NOCOUNT ON;
    CREATE TABLE #s AS SELECT * FROM planning.ValueSeries
        WHERE FactoryID = @TemplateFactoryID AND ProductLineID = @TemplateProductLineID AND ProductID = @TemplateProductID;
    -- value series the target already has (by id, or by short name with the flag) take the template's definition
    UPDATE planning.ValueSeries SET (NameShort, NameLong, CommentUser, CommentDev, ImageName, IsNumeric, VisibilityLevel, ValueSource, ValueListID, ValueFormatID, Unit, Scale, Effect, EffectParameter, AllowZero, ValueSeriesNo) = (SELECT s.NameShort, s.NameLong, s.CommentUser, s.CommentDev, s.ImageName, s.IsNumeric, s.VisibilityLevel, s.ValueSource, s.ValueListID, s.ValueFormatID, s.Unit, s.Scale, s.Effect, s.EffectParameter, s.AllowZero, s.ValueSeriesNo FROM #s s
        WHERE s.ValueSeriesID = planning.ValueSeries.ValueSeriesID
           OR (@CompareByNameInsteadOfIDFlag = 1 AND s.NameShort = planning.ValueSeries.NameShort) LIMIT 1)
    WHERE EXISTS (SELECT 1 FROM #t t WHERE t.FactoryID = planning.ValueSeries.FactoryID AND t.ProductLineID = planning.ValueSeries.ProductLineID AND t.ProductID = planning.ValueSeries.ProductID)
      AND EXISTS (SELECT 1 FROM #s s WHERE s.ValueSeriesID = planning.ValueSeries.ValueSeriesID
           OR (@CompareByNameInsteadOfIDFlag = 1 AND s.NameShort = planning.ValueSeries.NameShort));
    -- the others are added
    INSERT INTO planning.ValueSeries (FactoryID, ProductLineID, ProductID, ValueSeriesID, NameShort, NameLong, CommentUser, CommentDev, ImageName, IsNumeric, VisibilityLevel, ValueSource, ValueListID, ValueFormatID, Unit, Scale, Effect, EffectParameter, AllowZero, ValueSeriesNo)
    SELECT t.FactoryID, t.ProductLineID, t.ProductID, s.ValueSeriesID, s.NameShort, s.NameLong, s.CommentUser, s.CommentDev, s.ImageName, s.IsNumeric, s.VisibilityLevel, s.ValueSource, s.ValueListID, s.ValueFormatID, s.Unit, s.Scale, s.Effect, s.EffectParameter, s.AllowZero, s.ValueSeriesNo
    FROM #t t CROSS JOIN #s s
    WHERE NOT EXISTS (SELECT 1 FROM planning.ValueSeries v WHERE v.FactoryID = t.FactoryID AND v.ProductLineID = t.ProductLineID AND v.ProductID = t.ProductID
        AND (v.ValueSeriesID = s.ValueSeriesID OR (@CompareByNameInsteadOfIDFlag = 1 AND v.NameShort = s.NameShort)));
    INSERT INTO planning.TimeID (FactoryID, ProductLineID, ProductID, TimeID, FormatID)
    SELECT t.FactoryID, t.ProductLineID, t.ProductID, i.TimeID, i.FormatID
    FROM #t t CROSS JOIN planning.TimeID i
    WHERE i.FactoryID = @TemplateFactoryID AND i.ProductLineID = @TemplateProductLineID AND i.ProductID = @TemplateProductID
      AND NOT EXISTS (SELECT 1 FROM planning.TimeID x WHERE x.FactoryID = t.FactoryID AND x.ProductLineID = t.ProductLineID AND x.ProductID = t.ProductID AND x.TimeID = i.TimeID);
    UPDATE planning.Product SET Template = @TemplateProductID
    WHERE EXISTS (SELECT 1 FROM #t t WHERE t.FactoryID = planning.Product.FactoryID AND t.ProductLineID = planning.Product.ProductLineID AND t.ProductID = planning.Product.ProductID);
    DROP TABLE #s;
END
