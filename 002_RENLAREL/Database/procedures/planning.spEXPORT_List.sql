-- a list with its values as a SQL script (one line per row, column Command): a DECLARE line for @ListID (an import
-- replaces it with the target's), then the statements that recreate it
CREATE PROCEDURE planning.spEXPORT_List
    @ListID NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM planning.List WHERE ListID = @ListID)
        RETURN 404;
    SELECT 'DECLARE @ListID		NVARCHAR(255)	= ' || quote(@ListID) AS Command
    UNION ALL SELECT 'DELETE FROM planning.ListValue WHERE ListID = @ListID; DELETE FROM planning.List WHERE ListID = @ListID;'
    UNION ALL
    SELECT 'INSERT INTO planning.List (ListID, Description, Datentyp) VALUES (@ListID, ' || quote(Description) || ', ' || quote(Datentyp) || ');'
    FROM planning.List WHERE ListID = @ListID
    UNION ALL
    SELECT 'INSERT INTO planning.ListValue (ListID, ValueText, FormatID, ValueInt) VALUES (@ListID, ' || quote(ValueText)
        || ', ' || quote(FormatID) || ', ' || quote(ValueInt) || ');'
    FROM planning.ListValue WHERE ListID = @ListID;
    RETURN 200;
END
