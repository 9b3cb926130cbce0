-- the values of a product's PDT
CREATE PROCEDURE sx_pf_GET_ProductDataTableValues
    @FactoryID NVARCHAR(255),
    @ProductLineID NVARCHAR(255),
    @ProductID NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    SELECT FactoryID, ProductLineID, ProductID, ValueSeriesID, TimeID, ValueInt, ValueText, ValueFormula, ValueComment
    FROM planning.Value WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID ORDER BY ValueSeriesID, TimeID;
    RETURN 200;
END
