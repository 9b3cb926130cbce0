-- one row per module content (a module without contents gives one row without ContentID);
-- IsInstalled: the current version is installed; OldVersionIsInstalled: an older version is installed
SELECT m.ModuleID, m.ModuleType, c.ContentID, c.ContentType, c.OrderIndex,
    CAST((SELECT v.IsInstalled FROM system.ContentVersion v WHERE v.ModuleID = c.ModuleID AND v.ContentID = c.ContentID
          ORDER BY v.Version DESC LIMIT 1) AS INT) AS IsInstalled,
    CAST((SELECT MAX(v.IsInstalled) FROM system.ContentVersion v WHERE v.ModuleID = c.ModuleID AND v.ContentID = c.ContentID
          AND v.Version < (SELECT MAX(w.Version) FROM system.ContentVersion w WHERE w.ModuleID = c.ModuleID AND w.ContentID = c.ContentID)) AS INT) AS OldVersionIsInstalled
FROM system.Module m
LEFT JOIN system.Content c ON c.ModuleID = m.ModuleID
ORDER BY m.ModuleID, c.OrderIndex, c.ContentID;
RETURN 200;
