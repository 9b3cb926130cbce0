CREATE PROCEDURE sx_pf_GET_TimeIDs
    @FactoryID NVARCHAR(255),
    @ProductLineID NVARCHAR(255),
    @ProductID NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    SELECT FactoryID, ProductLineID, ProductID, TimeID, FormatID FROM planning.TimeID WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID ORDER BY TimeID;
    RETURN 200;
END
