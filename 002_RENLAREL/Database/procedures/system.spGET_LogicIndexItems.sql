-- the modules with at least one installed content (SolutionService reads ModuleID)
SELECT c.ModuleID, c.ContentID, c.ContentType, c.TechnicalType
FROM system.Content c
WHERE EXISTS (SELECT 1 FROM system.ContentVersion v WHERE v.ModuleID = c.ModuleID AND v.ContentID = c.ContentID AND v.IsInstalled = 1)
ORDER BY c.ModuleID, c.OrderIndex;
RETURN 200;
