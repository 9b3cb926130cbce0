SELECT ListID, Description, Datentyp
FROM planning.List
ORDER BY ListID;
RETURN 200;
