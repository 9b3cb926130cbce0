-- the tabs of a planning object (empty ids: the cluster, a factory, a product line), by OrderIndex
CREATE PROCEDURE planning.spGET_Tabs
    @Factory NVARCHAR(255) = '',
    @ProductLine NVARCHAR(255) = '',
    @Product NVARCHAR(255) = ''
AS
BEGIN
    SET NOCOUNT ON;
    SELECT FactoryID, ProductLineID, ProductID, TabID, OrderIndex, TabName, TabHint, TabText, SQLCommand, PresentationCODE,
        Datasource, ParameterJSON, IsVisibleBOOL
    FROM planning.Tab
    WHERE FactoryID = COALESCE(@Factory, '') AND ProductLineID = COALESCE(@ProductLine, '') AND ProductID = COALESCE(@Product, '')
    ORDER BY OrderIndex, TabID;
    RETURN 200;
END
