-- insert or replace a cell format
CREATE PROCEDURE sx_pf_POST_Format
    @FormatID NVARCHAR(255),
    @FontColor NVARCHAR(50) = NULL,
    @BackgroundColor NVARCHAR(50) = NULL,
    @ValueFormat NVARCHAR(255) = NULL,
    @AlignmentHorizontal NVARCHAR(50) = NULL,
    @AlignmentVertical NVARCHAR(50) = NULL,
    @Bold INT = 0,
    @Italic INT = 0,
    @TextUnderlined INT = 0,
    @BorderToNext INT = 0,
    @BorderToPrevious INT = 0
AS
BEGIN
    SET NOCOUNT ON;
    IF COALESCE(@FormatID, '') = ''
        RETURN 400;
    DELETE FROM planning.Format WHERE FormatID = @FormatID;
    INSERT INTO planning.Format (FormatID, FontColor, BackgroundColor, ValueFormat, AlignmentHorizontal, AlignmentVertical, Bold, Italic, TextUnderlined, BorderToNext, BorderToPrevious)
    VALUES (@FormatID, @FontColor, @BackgroundColor, @ValueFormat, @AlignmentHorizontal, @AlignmentVertical, COALESCE(@Bold, 0), COALESCE(@Italic, 0),
        COALESCE(@TextUnderlined, 0), COALESCE(@BorderToNext, 0), COALESCE(@BorderToPrevious, 0));
    RETURN 200;
END
