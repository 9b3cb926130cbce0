-- files and directories stored for a planning object: a product, or the cluster itself (all three ids ''). A directory is
-- a row with extension '' and no body; FilePath is the folder a row lies in, from '/' and ending with '/'.

CREATE TABLE planning.[File] (
    FactoryID NVARCHAR(255) NOT NULL DEFAULT '',
    ProductLineID NVARCHAR(255) NOT NULL DEFAULT '',
    ProductID NVARCHAR(255) NOT NULL DEFAULT '',
    FileID NVARCHAR(255) NOT NULL,
    FileName NVARCHAR(255),
    FileExtension NVARCHAR(50) NOT NULL DEFAULT '',
    FilePath NVARCHAR(MAX) NOT NULL DEFAULT '/',
    FileBody VARBINARY(MAX),
    Comment NVARCHAR(MAX),
    UploadedBy NVARCHAR(256),
    UploadedAt DATETIME,
    PRIMARY KEY (FactoryID, ProductLineID, ProductID, FileID)
);
