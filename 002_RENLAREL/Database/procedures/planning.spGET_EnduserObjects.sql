-- objects of type @ObjectTYPE (P = procedures) a tab can use as data source, as schema.name; without @ShowAll only those
-- outside the product's own schemas (system, planning, global, agent) and not the sx_pf_ procedures
CREATE PROCEDURE planning.spGET_EnduserObjects
    @ObjectTYPE NVARCHAR(2) = 'P',
    @ShowAll INT = 0
AS
BEGIN
    SET NOCOUNT ON;
    SELECT CAST(OBJECT_SCHEMA_NAME(id) || '.' || name AS NVARCHAR(255)) AS ObjectName, type AS ObjectType, CAST(NULL AS NVARCHAR(MAX)) AS Description
    FROM sysobjects
    WHERE type = COALESCE(@ObjectTYPE, 'P')
      AND (@ShowAll = 1 OR (OBJECT_SCHEMA_NAME(id) NOT IN ('system', 'planning', 'global', 'agent') AND name NOT LIKE 'sx\_pf\_%' ESCAPE '\'))
    ORDER BY 1;
    RETURN 200;
END
