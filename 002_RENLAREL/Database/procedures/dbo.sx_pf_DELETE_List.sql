-- delete a list with its values
CREATE PROCEDURE sx_pf_DELETE_List
    @ListID NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM planning.List WHERE ListID = @ListID)
        RETURN 404;
    DELETE FROM planning.ListValue WHERE ListID = @ListID;
    DELETE FROM planning.List WHERE ListID = @ListID;
    RETURN 200;
END
