-- the properties of the cluster
SELECT PropertyID, PropertyName, CommentUser, CommentDev, Unit, ValueText, FormatID, ValueInt, Scale, IsROSystemProperty
FROM planning.Property WHERE FactoryID = '' AND ProductLineID = '' AND ProductID = ''
ORDER BY PropertyID;
RETURN 200;
