-- callers name the setting as @SettingID, @Name or @Key; no row when it is not set (callers fall back to defaults)
CREATE PROCEDURE system.pGET_Setting
    @SettingID NVARCHAR(100) = NULL,
    @Name NVARCHAR(100) = NULL,
    @Key NVARCHAR(100) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET @SettingID = COALESCE(@SettingID, @Name, @Key);
    SELECT SettingID, DataTypeCODE, ValueInt, ValueText, ValueJSON FROM system.Setting WHERE SettingID = @SettingID;
    RETURN 200;
END
