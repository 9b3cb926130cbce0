-- insert (@ListValueKey 0) or update a value of a list; 401 when another value of the list already holds the value
-- (its ValueText in a 'String' list, else its ValueInt)
CREATE PROCEDURE sx_pf_POST_ListValue
    @ListValueKey INT = 0,
    @ListID NVARCHAR(255),
    @ValueText NVARCHAR(MAX) = NULL,
    @FormatID NVARCHAR(255) = NULL,
    @ValueInt BIGINT = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET @ListValueKey = COALESCE(@ListValueKey, 0);
    IF NOT EXISTS (SELECT 1 FROM planning.List WHERE ListID = @ListID)
        RETURN 404;
    IF @ListValueKey <> 0 AND NOT EXISTS (SELECT 1 FROM planning.ListValue WHERE ListValueKey = @ListValueKey AND ListID = @ListID)
        RETURN 404;
    IF EXISTS (SELECT 1 FROM planning.ListValue v JOIN planning.List l ON l.ListID = v.ListID
               WHERE v.ListID = @ListID AND v.ListValueKey <> @ListValueKey
                   AND ((l.Datentyp = 'String' AND v.ValueText = @ValueText) OR (COALESCE(l.Datentyp, '') <> 'String' AND v.ValueInt = @ValueInt)))
        RETURN 401;
    IF @ListValueKey = 0
        INSERT INTO planning.ListValue (ListID, ValueText, FormatID, ValueInt) VALUES (@ListID, @ValueText, @FormatID, @ValueInt);
    ELSE
        UPDATE planning.ListValue SET ValueText = @ValueText, FormatID = @FormatID, ValueInt = @ValueInt WHERE ListValueKey = @ListValueKey;
    RETURN 200;
END
