-- the next numeric factory id that is not taken
SELECT CAST(COALESCE(MAX(CAST(FactoryID AS INT)), 0) + 1 AS NVARCHAR(255)) AS NextFreeFactoryID
FROM planning.Factory WHERE FactoryID NOT GLOB '*[^0-9]*' AND FactoryID <> '';
RETURN 200;
