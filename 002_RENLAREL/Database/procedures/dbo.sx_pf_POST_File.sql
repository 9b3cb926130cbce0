-- store a file or directory (extension '', no body) of a planning object (a product, or the cluster: all three ids '').
-- No @FileID: a new one (its id comes back in @OutputID). A stored @FileID is renamed/moved to @FileName/@FilePath and
-- takes the extension, body and comment given (NULL = as stored); a new @FileID (e.g. a fixed kind such as the cluster
-- logo) is stored under that id.
CREATE PROCEDURE sx_pf_POST_File
    @FactoryID NVARCHAR(255) = '',
    @ProductLineID NVARCHAR(255) = '',
    @ProductID NVARCHAR(255) = '',
    @FileID NVARCHAR(255) = NULL,
    @FileName NVARCHAR(255) = NULL,
    @FileExtension NVARCHAR(50) = NULL,
    @FilePath NVARCHAR(MAX) = '/',
    @FileBody VARBINARY(MAX) = NULL,
    @Comment NVARCHAR(MAX) = NULL,
    @Username NVARCHAR(256) = NULL,
    @OutputID NVARCHAR(50) = NULL OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    SET @FactoryID = COALESCE(@FactoryID, '');
    SET @ProductLineID = COALESCE(@ProductLineID, '');
    SET @ProductID = COALESCE(@ProductID, '');
    SET @FilePath = COALESCE(NULLIF(@FilePath, ''), '/');
    IF COALESCE(@FileName, '') = ''
        RETURN 400;
    IF @ProductID <> '' AND NOT EXISTS (SELECT 1 FROM planning.Product WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID)
        RETURN 404;
    IF COALESCE(@FileID, '') = ''
        SET @FileID = CAST(NEWID() AS NVARCHAR(50));
    IF EXISTS (SELECT 1 FROM planning.[File] WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID AND FileID = @FileID)
        UPDATE planning.[File] SET FileName = @FileName, FileExtension = COALESCE(@FileExtension, FileExtension), FilePath = @FilePath,
            FileBody = COALESCE(@FileBody, FileBody), Comment = COALESCE(@Comment, Comment),
            UploadedBy = COALESCE(@Username, SUSER_SNAME()), UploadedAt = GETUTCDATE()
        WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID AND FileID = @FileID;
    ELSE
    BEGIN
        IF @FileExtension IS NULL
            RETURN 404;
        INSERT INTO planning.[File] (FactoryID, ProductLineID, ProductID, FileID, FileName, FileExtension, FilePath, FileBody, Comment, UploadedBy, UploadedAt)
        VALUES (@FactoryID, @ProductLineID, @ProductID, @FileID, @FileName, @FileExtension, @FilePath, @FileBody, @Comment,
            COALESCE(@Username, SUSER_SNAME()), GETUTCDATE());
    END
    SET @OutputID = @FileID;
    RETURN 200;
END
