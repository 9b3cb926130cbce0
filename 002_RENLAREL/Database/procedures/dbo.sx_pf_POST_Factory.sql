-- insert or update a factory; a value '<#NV>' leaves that column as it is
CREATE PROCEDURE sx_pf_POST_Factory
    @FactoryID NVARCHAR(255),
    @NameShort NVARCHAR(255) = '<#NV>',
    @NameLong NVARCHAR(MAX) = '<#NV>',
    @CommentUser NVARCHAR(MAX) = '<#NV>',
    @CommentDev NVARCHAR(MAX) = '<#NV>',
    @ResponsiblePerson NVARCHAR(255) = '<#NV>',
    @ImageName NVARCHAR(255) = '<#NV>'
AS
BEGIN
    SET NOCOUNT ON;
    IF COALESCE(@FactoryID, '') = ''
        RETURN 400;
    IF NOT EXISTS (SELECT 1 FROM planning.Factory WHERE FactoryID = @FactoryID)
        INSERT INTO planning.Factory (FactoryID, NameShort) VALUES (@FactoryID, @FactoryID);
    UPDATE planning.Factory SET
        NameShort = CASE WHEN @NameShort = '<#NV>' THEN NameShort ELSE @NameShort END,
        NameLong = CASE WHEN @NameLong = '<#NV>' THEN NameLong ELSE @NameLong END,
        CommentUser = CASE WHEN @CommentUser = '<#NV>' THEN CommentUser ELSE @CommentUser END,
        CommentDev = CASE WHEN @CommentDev = '<#NV>' THEN CommentDev ELSE @CommentDev END,
        ResponsiblePerson = CASE WHEN @ResponsiblePerson = '<#NV>' THEN ResponsiblePerson ELSE @ResponsiblePerson END,
        ImageName = CASE WHEN @ImageName = '<#NV>' THEN ImageName ELSE @ImageName END
    WHERE FactoryID = @FactoryID;
    RETURN 200;
END
