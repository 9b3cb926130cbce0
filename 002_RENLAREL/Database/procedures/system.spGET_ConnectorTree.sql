-- one row per connector query (a connector without queries gives one row without QueryName)
SELECT c.SourceSystemID, c.SourceSystemType, c.ModuleID, q.QueryName, c.ConnectorVersion
FROM system.Connector c
LEFT JOIN system.ConnectorQuery q ON q.SourceSystemID = c.SourceSystemID AND q.SourceSystemType = c.SourceSystemType AND q.ModuleID = c.ModuleID
ORDER BY c.SourceSystemID, c.SourceSystemType, c.ModuleID, q.QueryName;
RETURN 200;
