-- give a list (and its values) a new id; the value series and product line global attributes using it follow
CREATE PROCEDURE sx_pf_MOVE_List
    @SourceListID NVARCHAR(255),
    @TargetListID NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM planning.List WHERE ListID = @SourceListID)
        RETURN 404;
    IF COALESCE(@TargetListID, '') = ''
        RETURN 400;
    IF EXISTS (SELECT 1 FROM planning.List WHERE ListID = @TargetListID)
        RETURN 409;
    UPDATE planning.List SET ListID = @TargetListID WHERE ListID = @SourceListID;
    UPDATE planning.ListValue SET ListID = @TargetListID WHERE ListID = @SourceListID;
    UPDATE planning.ValueSeries SET ValueListID = @TargetListID WHERE ValueListID = @SourceListID;
    DECLARE @i INT = 1;
    DECLARE @sql NVARCHAR(MAX);
    WHILE @i <= 25
    BEGIN
        SET @sql = 'UPDATE planning.ProductLine SET GlobalAttributeSource' + CAST(@i AS NVARCHAR(10)) + ' = @Target WHERE GlobalAttributeSource'
            + CAST(@i AS NVARCHAR(10)) + ' = @Source';
        EXEC sp_executesql @sql, N'@Source NVARCHAR(255), @Target NVARCHAR(255)', @Source = @SourceListID, @Target = @TargetListID;
        SET @i = @i + 1;
    END
    RETURN 200;
END
