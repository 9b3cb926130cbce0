-- the statements (comments) on a product, newest first
CREATE PROCEDURE sx_pf_GET_Statements
    @FactoryID NVARCHAR(255),
    @ProductLineID NVARCHAR(255),
    @ProductID NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    SELECT FactoryID, ProductLineID, ProductID, ActionType, Statement, IPAddresses, PCName, ProcessorCode, IsDeleted, IsResolved,
        UserName, Timestamp, CAST('Write' AS NVARCHAR(10)) AS [Right]
    FROM planning.Statement WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID AND IsDeleted = 0
    ORDER BY StatementKey DESC;
    RETURN 200;
END
