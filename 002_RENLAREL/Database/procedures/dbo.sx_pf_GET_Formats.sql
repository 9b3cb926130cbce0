SELECT FormatID, FontColor, BackgroundColor, ValueFormat, AlignmentHorizontal, AlignmentVertical, Bold, Italic, TextUnderlined, BorderToNext, BorderToPrevious
FROM planning.Format
ORDER BY FormatID;
RETURN 200;
