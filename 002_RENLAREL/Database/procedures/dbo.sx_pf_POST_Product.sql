-- insert or update a product; a value '<#NV>' (or a parameter left out) leaves that column as it is
CREATE PROCEDURE sx_pf_POST_Product
    @FactoryID NVARCHAR(255),
    @ProductLineID NVARCHAR(255),
    @ProductID NVARCHAR(255),
    @TimeType NVARCHAR(MAX) = '<#NV>',
    @NameShort NVARCHAR(MAX) = '<#NV>',
    @NameLong NVARCHAR(MAX) = '<#NV>',
    @CommentUser NVARCHAR(MAX) = '<#NV>',
    @CommentDev NVARCHAR(MAX) = '<#NV>',
    @ResponsiblePerson NVARCHAR(MAX) = '<#NV>',
    @Status NVARCHAR(MAX) = '<#NV>',
    @Template NVARCHAR(MAX) = '<#NV>',
    @TemplateVersion NVARCHAR(MAX) = '<#NV>',
    @ImageName NVARCHAR(MAX) = '<#NV>',
    @GlobalAttribute1 NVARCHAR(MAX) = '<#NV>',
    @GlobalAttribute2 NVARCHAR(MAX) = '<#NV>',
    @GlobalAttribute3 NVARCHAR(MAX) = '<#NV>',
    @GlobalAttribute4 NVARCHAR(MAX) = '<#NV>',
    @GlobalAttribute5 NVARCHAR(MAX) = '<#NV>',
    @GlobalAttribute6 NVARCHAR(MAX) = '<#NV>',
    @GlobalAttribute7 NVARCHAR(MAX) = '<#NV>',
    @GlobalAttribute8 NVARCHAR(MAX) = '<#NV>',
    @GlobalAttribute9 NVARCHAR(MAX) = '<#NV>',
    @GlobalAttribute10 NVARCHAR(MAX) = '<#NV>',
    @GlobalAttribute11 NVARCHAR(MAX) = '<#NV>',
    @GlobalAttribute12 NVARCHAR(MAX) = '<#NV>',
    @GlobalAttribute13 NVARCHAR(MAX) = '<#NV>',
    @GlobalAttribute14 NVARCHAR(MAX) = '<#NV>',
    @GlobalAttribute15 NVARCHAR(MAX) = '<#NV>',
    @GlobalAttribute16 NVARCHAR(MAX) = '<#NV>',
    @GlobalAttribute17 NVARCHAR(MAX) = '<#NV>',
    @GlobalAttribute18 NVARCHAR(MAX) = '<#NV>',
    @GlobalAttribute19 NVARCHAR(MAX) = '<#NV>',
    @GlobalAttribute20 NVARCHAR(MAX) = '<#NV>',
    @GlobalAttribute21 NVARCHAR(MAX) = '<#NV>',
    @GlobalAttribute22 NVARCHAR(MAX) = '<#NV>',
    @GlobalAttribute23 NVARCHAR(MAX) = '<#NV>',
    @GlobalAttribute24 NVARCHAR(MAX) = '<#NV>',
    @GlobalAttribute25 NVARCHAR(MAX) = '<#NV>'
AS
BEGIN
    SET NOCOUNT ON;
    IF COALESCE(@ProductID, '') = ''
        RETURN 400;
    IF NOT EXISTS (SELECT 1 FROM planning.ProductLine WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID)
        RETURN 404;
    IF NOT EXISTS (SELECT 1 FROM planning.Product WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID)
        INSERT INTO planning.Product (FactoryID, ProductLineID, ProductID, NameShort) VALUES (@FactoryID, @ProductLineID, @ProductID, @ProductID);
    UPDATE planning.Product SET
        TimeType = CASE WHEN @TimeType = '<#NV>' THEN TimeType ELSE @TimeType END,
        NameShort = CASE WHEN @NameShort = '<#NV>' THEN NameShort ELSE @NameShort END,
        NameLong = CASE WHEN @NameLong = '<#NV>' THEN NameLong ELSE @NameLong END,
        CommentUser = CASE WHEN @CommentUser = '<#NV>' THEN CommentUser ELSE @CommentUser END,
        CommentDev = CASE WHEN @CommentDev = '<#NV>' THEN CommentDev ELSE @CommentDev END,
        ResponsiblePerson = CASE WHEN @ResponsiblePerson = '<#NV>' THEN ResponsiblePerson ELSE @ResponsiblePerson END,
        Status = CASE WHEN @Status = '<#NV>' THEN Status ELSE @Status END,
        Template = CASE WHEN @Template = '<#NV>' THEN Template ELSE @Template END,
        TemplateVersion = CASE WHEN @TemplateVersion = '<#NV>' THEN TemplateVersion ELSE @TemplateVersion END,
        ImageName = CASE WHEN @ImageName = '<#NV>' THEN ImageName ELSE @ImageName END,
        GlobalAttribute1 = CASE WHEN @GlobalAttribute1 = '<#NV>' THEN GlobalAttribute1 ELSE @GlobalAttribute1 END,
        GlobalAttribute2 = CASE WHEN @GlobalAttribute2 = '<#NV>' THEN GlobalAttribute2 ELSE @GlobalAttribute2 END,
        GlobalAttribute3 = CASE WHEN @GlobalAttribute3 = '<#NV>' THEN GlobalAttribute3 ELSE @GlobalAttribute3 END,
        GlobalAttribute4 = CASE WHEN @GlobalAttribute4 = '<#NV>' THEN GlobalAttribute4 ELSE @GlobalAttribute4 END,
        GlobalAttribute5 = CASE WHEN @GlobalAttribute5 = '<#NV>' THEN GlobalAttribute5 ELSE @GlobalAttribute5 END,
        GlobalAttribute6 = CASE WHEN @GlobalAttribute6 = '<#NV>' THEN GlobalAttribute6 ELSE @GlobalAttribute6 END,
        GlobalAttribute7 = CASE WHEN @GlobalAttribute7 = '<#NV>' THEN GlobalAttribute7 ELSE @GlobalAttribute7 END,
        GlobalAttribute8 = CASE WHEN @GlobalAttribute8 = '<#NV>' THEN GlobalAttribute8 ELSE @GlobalAttribute8 END,
        GlobalAttribute9 = CASE WHEN @GlobalAttribute9 = '<#NV>' THEN GlobalAttribute9 ELSE @GlobalAttribute9 END,
        GlobalAttribute10 = CASE WHEN @GlobalAttribute10 = '<#NV>' THEN GlobalAttribute10 ELSE @GlobalAttribute10 END,
        GlobalAttribute11 = CASE WHEN @GlobalAttribute11 = '<#NV>' THEN GlobalAttribute11 ELSE @GlobalAttribute11 END,
        GlobalAttribute12 = CASE WHEN @GlobalAttribute12 = '<#NV>' THEN GlobalAttribute12 ELSE @GlobalAttribute12 END,
        GlobalAttribute13 = CASE WHEN @GlobalAttribute13 = '<#NV>' THEN GlobalAttribute13 ELSE @GlobalAttribute13 END,
        GlobalAttribute14 = CASE WHEN @GlobalAttribute14 = '<#NV>' THEN GlobalAttribute14 ELSE @GlobalAttribute14 END,
        GlobalAttribute15 = CASE WHEN @GlobalAttribute15 = '<#NV>' THEN GlobalAttribute15 ELSE @GlobalAttribute15 END,
        GlobalAttribute16 = CASE WHEN @GlobalAttribute16 = '<#NV>' THEN GlobalAttribute16 ELSE @GlobalAttribute16 END,
        GlobalAttribute17 = CASE WHEN @GlobalAttribute17 = '<#NV>' THEN GlobalAttribute17 ELSE @GlobalAttribute17 END,
        GlobalAttribute18 = CASE WHEN @GlobalAttribute18 = '<#NV>' THEN GlobalAttribute18 ELSE @GlobalAttribute18 END,
        GlobalAttribute19 = CASE WHEN @GlobalAttribute19 = '<#NV>' THEN GlobalAttribute19 ELSE @GlobalAttribute19 END,
        GlobalAttribute20 = CASE WHEN @GlobalAttribute20 = '<#NV>' THEN GlobalAttribute20 ELSE @GlobalAttribute20 END,
        GlobalAttribute21 = CASE WHEN @GlobalAttribute21 = '<#NV>' THEN GlobalAttribute21 ELSE @GlobalAttribute21 END,
        GlobalAttribute22 = CASE WHEN @GlobalAttribute22 = '<#NV>' THEN GlobalAttribute22 ELSE @GlobalAttribute22 END,
        GlobalAttribute23 = CASE WHEN @GlobalAttribute23 = '<#NV>' THEN GlobalAttribute23 ELSE @GlobalAttribute23 END,
        GlobalAttribute24 = CASE WHEN @GlobalAttribute24 = '<#NV>' THEN GlobalAttribute24 ELSE @GlobalAttribute24 END,
        GlobalAttribute25 = CASE WHEN @GlobalAttribute25 = '<#NV>' THEN GlobalAttribute25 ELSE @GlobalAttribute25 END
    WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID;
    RETURN 200;
END
