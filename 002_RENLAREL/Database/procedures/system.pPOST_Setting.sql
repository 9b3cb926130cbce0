CREATE PROCEDURE system.pPOST_Setting
    @SettingID NVARCHAR(100),
    @DataTypeCODE NVARCHAR(20) = 'TEXT',
    @ValueInt BIGINT = NULL,
    @ValueText NVARCHAR(MAX) = NULL,
    @ValueJSON NVARCHAR(MAX) = NULL,
    @Username NVARCHAR(256) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF COALESCE(@SettingID, '') = ''
        THROW 50400, 'SettingID is required', 1;
    DELETE FROM system.Setting WHERE SettingID = @SettingID;
    INSERT INTO system.Setting (SettingID, DataTypeCODE, ValueInt, ValueText, ValueJSON, Modified, ModifiedBy)
    VALUES (@SettingID, COALESCE(@DataTypeCODE, 'TEXT'), @ValueInt, @ValueText, @ValueJSON, GETUTCDATE(), @Username);
    RETURN 200;
END
