-- the values of a list (with the list's data type)
CREATE PROCEDURE sx_pf_GET_ListValues
    @ListID NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    SELECT v.ListValueKey, v.ListID, l.Datentyp, v.ValueText, v.FormatID, v.ValueInt
    FROM planning.ListValue v
    LEFT JOIN planning.List l ON l.ListID = v.ListID
    WHERE v.ListID = @ListID
    ORDER BY v.ListValueKey;
    RETURN 200;
END
