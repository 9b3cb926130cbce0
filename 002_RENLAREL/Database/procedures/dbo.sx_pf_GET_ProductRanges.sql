CREATE PROCEDURE sx_pf_GET_ProductRanges
    @FactoryID NVARCHAR(255),
    @ProductLineID NVARCHAR(255),
    @ProductID NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    SELECT DFRange, FormatID, ProtectedFlag FROM planning.ProductRange WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID ORDER BY DFRange;
    RETURN 200;
END
