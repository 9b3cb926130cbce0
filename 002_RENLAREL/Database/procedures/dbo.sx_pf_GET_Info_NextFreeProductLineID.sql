CREATE PROCEDURE sx_pf_GET_Info_NextFreeProductLineID
    @FactoryID NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    SELECT CAST(COALESCE(MAX(CAST(ProductLineID AS INT)), 0) + 1 AS NVARCHAR(255)) AS NextFreeProductLineID
    FROM planning.ProductLine WHERE FactoryID = @FactoryID AND ProductLineID NOT GLOB '*[^0-9]*' AND ProductLineID <> '';
    RETURN 200;
END
