-- a module with the current versions of its contents as one JSON row (column Command), in the shape of
-- ContentServerModulePackage that ImportModulesFromJson reads back
CREATE PROCEDURE system.spEXPORT_Module
    @ModuleId NVARCHAR(100)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM system.Module WHERE ModuleID = @ModuleId)
        RETURN 404;
    SELECT json_object('Module', json_array(json_object(
        'ModuleName', m.ModuleID, 'ModuleType', m.ModuleType, 'ModuleDescription', m.Description,
        'DescriptionURL', m.DescriptionURL, 'ModuleVersion', m.Version,
        'AdminRequired', json(CASE WHEN m.AdminRequired = 1 THEN 'true' ELSE 'false' END),
        'ModuleContent', json((SELECT COALESCE(json_group_array(json(x.Item)), '[]') FROM (
            SELECT json_object('ContentName', c.ContentID, 'ContentType', c.ContentType, 'TechnicalType', c.TechnicalType,
                'ContentDescription', c.Description, 'ContentValue', v.ContentSQL, 'ContentDelete', v.ContentUninstallSQL) AS Item
            FROM system.Content c
            LEFT JOIN system.ContentVersion v ON v.ModuleID = c.ModuleID AND v.ContentID = c.ContentID
                AND v.Version = (SELECT MAX(w.Version) FROM system.ContentVersion w WHERE w.ModuleID = c.ModuleID AND w.ContentID = c.ContentID)
            WHERE c.ModuleID = m.ModuleID
            ORDER BY c.OrderIndex, c.ContentID) x))
    ))) AS Command
    FROM system.Module m WHERE m.ModuleID = @ModuleId;
    RETURN 200;
END
