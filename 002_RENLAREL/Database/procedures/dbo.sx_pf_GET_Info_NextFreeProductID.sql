CREATE PROCEDURE sx_pf_GET_Info_NextFreeProductID
    @FactoryID NVARCHAR(255),
    @ProductLineID NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    SELECT CAST(COALESCE(MAX(CAST(ProductID AS INT)), 0) + 1 AS NVARCHAR(255)) AS NextFreeProductID
    FROM planning.Product WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID NOT GLOB '*[^0-9]*' AND ProductID <> '';
    RETURN 200;
END
