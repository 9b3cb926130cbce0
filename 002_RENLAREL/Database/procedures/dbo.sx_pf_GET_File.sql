-- one file or directory of a planning object (a product, or the cluster: all three ids ''), with its body
CREATE PROCEDURE sx_pf_GET_File
    @FactoryID NVARCHAR(255) = '',
    @ProductLineID NVARCHAR(255) = '',
    @ProductID NVARCHAR(255) = '',
    @FileID NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    SET @FactoryID = COALESCE(@FactoryID, '');
    SET @ProductLineID = COALESCE(@ProductLineID, '');
    SET @ProductID = COALESCE(@ProductID, '');
    IF NOT EXISTS (SELECT 1 FROM planning.[File] WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID AND FileID = @FileID)
        RETURN 404;
    SELECT FactoryID, ProductLineID, ProductID, FileID, FileName, CONCAT(FileName, FileExtension) AS FileNameWithExtension,
        FileExtension, FilePath, UploadedBy, UploadedAt, FileBody
    FROM planning.[File]
    WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID AND FileID = @FileID;
    RETURN 200;
END
