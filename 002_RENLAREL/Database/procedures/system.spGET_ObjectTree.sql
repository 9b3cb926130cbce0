-- the tables (U), views (V) and procedures (P) of the database
SELECT OBJECT_SCHEMA_NAME(id) AS ObjectSchema, name AS ObjectName, type AS ObjectType, CAST(NULL AS DATETIME) AS ModifyDate
FROM sysobjects
ORDER BY OBJECT_SCHEMA_NAME(id), type, name;
RETURN 200;
