-- the statements (comments) on a product, newest first, with the user's (@Username) right on its product line (see
-- sx_pf_GET_ProductLines); none where the user has no right
CREATE PROCEDURE sx_pf_GET_Statements
    @FactoryID NVARCHAR(255),
    @ProductLineID NVARCHAR(255),
    @ProductID NVARCHAR(255),
    @Username NVARCHAR(256) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @WriteAll INT = (SELECT COUNT(*) FROM system.[User] WHERE UserName = @Username AND (IsDatabaseAdmin = 1 OR IsClusterWriter = 1));
    DECLARE @Right NVARCHAR(10);
    SELECT @Right = CASE WHEN @WriteAll > 0 THEN 'Write' ELSE (SELECT MAX(r.[Right]) FROM system.UserRight r
        WHERE r.UserName = @Username AND r.FactoryID = l.FactoryID AND r.ProductLineID IN ('', l.ProductLineID)) END
    FROM planning.ProductLine l WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID;
    SELECT FactoryID, ProductLineID, ProductID, ActionType, Statement, IPAddresses, PCName, ProcessorCode, IsDeleted, IsResolved,
        UserName, Timestamp, CAST(@Right AS NVARCHAR(10)) AS [Right]
    FROM planning.Statement WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID AND IsDeleted = 0 AND @Right IS NOT NULL
    ORDER BY StatementKey DESC;
    RETURN 200;
END
