-- delete a cell format
CREATE PROCEDURE sx_pf_DELETE_Format
    @FormatID NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM planning.Format WHERE FormatID = @FormatID)
        RETURN 404;
    DELETE FROM planning.Format WHERE FormatID = @FormatID;
    RETURN 200;
END
