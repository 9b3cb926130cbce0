-- delete a file or directory entry of a planning object (a product, or the cluster: all three ids '') by its id, or, without
-- an id, everything stored at or below @FilePath (a directory's content)
CREATE PROCEDURE sx_pf_DELETE_File
    @FactoryID NVARCHAR(255) = '',
    @ProductLineID NVARCHAR(255) = '',
    @ProductID NVARCHAR(255) = '',
    @FileID NVARCHAR(255) = NULL,
    @FilePath NVARCHAR(MAX) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET @FactoryID = COALESCE(@FactoryID, '');
    SET @ProductLineID = COALESCE(@ProductLineID, '');
    SET @ProductID = COALESCE(@ProductID, '');
    IF COALESCE(@FileID, '') <> ''
    BEGIN
        IF NOT EXISTS (SELECT 1 FROM planning.[File] WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID AND FileID = @FileID)
            RETURN 404;
        DELETE FROM planning.[File] WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID AND FileID = @FileID;
        RETURN 200;
    END
    IF COALESCE(@FilePath, '') = ''
        RETURN 400;
    DELETE FROM planning.[File] WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID
        AND LEFT(FilePath, LEN(@FilePath)) = @FilePath;
    RETURN 200;
END
