-- insert or replace an icon; the caller sends the file's extension as @IconNameWithExtension
CREATE PROCEDURE system.spPOST_Icon
    @IconName NVARCHAR(255),
    @IconNameWithExtension NVARCHAR(300) = NULL,
    @FileBody VARBINARY(MAX) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF COALESCE(@IconName, '') = ''
        RETURN 400;
    DECLARE @Extension NVARCHAR(20) = LOWER(COALESCE(@IconNameWithExtension, ''));
    DELETE FROM system.Icon WHERE IconName = @IconName;
    INSERT INTO system.Icon (IconName, IconNameWithExtension, FileExtension, FileBody)
    VALUES (@IconName, CASE WHEN @Extension = '' THEN @IconName ELSE @IconName || '.' || @Extension END, NULLIF(@Extension, ''), @FileBody);
    RETURN 200;
END
