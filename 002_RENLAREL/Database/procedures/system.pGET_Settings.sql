-- all settings (pGET_Settings takes no parameters)
SELECT SettingID, DataTypeCODE, ValueInt, ValueText, ValueJSON FROM system.Setting ORDER BY SettingID;
RETURN 200;
