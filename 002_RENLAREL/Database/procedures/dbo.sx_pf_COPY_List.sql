-- copy a list with its values to a new id
CREATE PROCEDURE sx_pf_COPY_List
    @SourceListID NVARCHAR(255),
    @TargetListID NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM planning.List WHERE ListID = @SourceListID)
        RETURN 404;
    IF COALESCE(@TargetListID, '') = ''
        RETURN 400;
    IF EXISTS (SELECT 1 FROM planning.List WHERE ListID = @TargetListID)
        RETURN 409;
    INSERT INTO planning.List (ListID, Description, Datentyp)
    SELECT @TargetListID, Description, Datentyp FROM planning.List WHERE ListID = @SourceListID;
    INSERT INTO planning.ListValue (ListID, ValueText, FormatID, ValueInt)
    SELECT @TargetListID, ValueText, FormatID, ValueInt FROM planning.ListValue WHERE ListID = @SourceListID ORDER BY ListValueKey;
    RETURN 200;
END
