-- copy a cell format to a new id
CREATE PROCEDURE sx_pf_COPY_Format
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
    INSERT INTO planning.Format (FormatID, FontColor, BackgroundColor, ValueFormat, AlignmentHorizontal, AlignmentVertical, Bold, Italic, TextUnderlined, BorderToNext, BorderToPrevious)
    SELECT @TargetFormatID, FontColor, BackgroundColor, ValueFormat, AlignmentHorizontal, AlignmentVertical, Bold, Italic, TextUnderlined, BorderToNext, BorderToPrevious
    FROM planning.Format WHERE FormatID = @SourceFormatID;
    RETURN 200;
END
