CREATE PROCEDURE sx_pf_GET_Factory
    @FactoryID NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM planning.Factory WHERE FactoryID = @FactoryID)
        RETURN 404;
    SELECT FactoryID, NameShort, NameLong, CommentUser, CommentDev, ResponsiblePerson, ImageName, CAST('Write' AS NVARCHAR(10)) AS [Right]
    FROM planning.Factory WHERE FactoryID = @FactoryID;
    RETURN 200;
END
