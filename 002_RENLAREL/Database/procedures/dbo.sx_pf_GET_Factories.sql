-- all factories; every object is writable (no rights are kept per object)
SELECT FactoryID, NameShort, NameLong, CommentUser, CommentDev, ResponsiblePerson, ImageName, CAST('Write' AS NVARCHAR(10)) AS [Right]
FROM planning.Factory
ORDER BY FactoryID;
RETURN 200;
