-- the files and directories of a planning object (a product, or the cluster: all three ids '') at or below @FilePath ('' = all)
CREATE PROCEDURE sx_pf_GET_Files
    @FactoryID NVARCHAR(255) = '',
    @ProductLineID NVARCHAR(255) = '',
    @ProductID NVARCHAR(255) = '',
    @FilePath NVARCHAR(MAX) = ''
AS
BEGIN
    SET NOCOUNT ON;
    SET @FilePath = COALESCE(@FilePath, '');
    SELECT FactoryID, ProductLineID, ProductID, FileID, FileName, CONCAT(FileName, FileExtension) AS FileNameWithExtension,
        FileExtension, FilePath, UploadedBy, UploadedAt
    FROM planning.[File]
    WHERE FactoryID = COALESCE(@FactoryID, '') AND ProductLineID = COALESCE(@ProductLineID, '') AND ProductID = COALESCE(@ProductID, '')
        AND LEFT(FilePath, LEN(@FilePath)) = @FilePath
    ORDER BY FilePath, FileName;
    RETURN 200;
END
