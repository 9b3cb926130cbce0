-- a format as a SQL script (one line per row, column Command): a DECLARE line for @FormatID (an import replaces it
-- with the target's), then the statements that recreate it
CREATE PROCEDURE planning.spEXPORT_Format
    @FormatID NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM planning.Format WHERE FormatID = @FormatID)
        RETURN 404;
    SELECT 'DECLARE @FormatID		NVARCHAR(255)	= ' || quote(@FormatID) AS Command
    UNION ALL SELECT 'DELETE FROM planning.Format WHERE FormatID = @FormatID;'
    UNION ALL
    SELECT 'INSERT INTO planning.Format (FormatID, FontColor, BackgroundColor, ValueFormat, AlignmentHorizontal, AlignmentVertical, Bold, Italic, TextUnderlined, BorderToNext, BorderToPrevious) VALUES (@FormatID, '
        || quote(FontColor) || ', ' || quote(BackgroundColor) || ', ' || quote(ValueFormat) || ', '
        || quote(AlignmentHorizontal) || ', ' || quote(AlignmentVertical) || ', ' || Bold || ', ' || Italic || ', ' || TextUnderlined || ', '
        || BorderToNext || ', ' || BorderToPrevious || ');'
    FROM planning.Format WHERE FormatID = @FormatID;
    RETURN 200;
END
