-- delete a time id of a product with its values
CREATE PROCEDURE sx_pf_DELETE_TimeID
    @FactoryID NVARCHAR(255),
    @ProductLineID NVARCHAR(255),
    @ProductID NVARCHAR(255),
    @TimeID BIGINT
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM planning.TimeID WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID AND TimeID = @TimeID)
        RETURN 404;
    DELETE FROM planning.Value WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID AND TimeID = @TimeID;
    DELETE FROM planning.TimeID WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID AND TimeID = @TimeID;
    RETURN 200;
END
