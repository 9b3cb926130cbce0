-- give a cell format a new id (the properties, list values, time ids, value series and ranges using it follow)
CREATE PROCEDURE sx_pf_MOVE_Format
    @SourceFormatID NVARCHAR(255),
    @TargetFormatID NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM planning.Format WHERE FormatID = @SourceFormatID)
        RETURN 404;
    IF COALESCE(@TargetFormatID, '') = ''
        RETURN 400;
    IF EXISTS (SELECT 1 FROM planning.Format WHERE FormatID = @TargetFormatID)
        RETURN 409;
    UPDATE planning.Format SET FormatID = @TargetFormatID WHERE FormatID = @SourceFormatID;
    UPDATE planning.Property SET FormatID = @TargetFormatID WHERE FormatID = @SourceFormatID;
    UPDATE planning.ListValue SET FormatID = @TargetFormatID WHERE FormatID = @SourceFormatID;
    UPDATE planning.TimeID SET FormatID = @TargetFormatID WHERE FormatID = @SourceFormatID;
    UPDATE planning.ValueSeries SET ValueFormatID = @TargetFormatID WHERE ValueFormatID = @SourceFormatID;
    UPDATE planning.ProductRange SET FormatID = @TargetFormatID WHERE FormatID = @SourceFormatID;
    RETURN 200;
END
