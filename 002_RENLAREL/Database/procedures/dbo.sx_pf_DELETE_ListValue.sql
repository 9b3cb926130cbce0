-- delete a value of a list
CREATE PROCEDURE sx_pf_DELETE_ListValue
    @ListValueKey INT
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM planning.ListValue WHERE ListValueKey = @ListValueKey)
        RETURN 404;
    DELETE FROM planning.ListValue WHERE ListValueKey = @ListValueKey;
    RETURN 200;
END
