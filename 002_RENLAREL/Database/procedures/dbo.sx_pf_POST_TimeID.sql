-- insert or update a time id (a PDT column) of a product
CREATE PROCEDURE sx_pf_POST_TimeID
    @FactoryID NVARCHAR(255),
    @ProductLineID NVARCHAR(255),
    @ProductID NVARCHAR(255),
    @TimeID BIGINT,
    @FormatID NVARCHAR(255) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM planning.Product WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID)
        RETURN 404;
    DELETE FROM planning.TimeID WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID AND TimeID = @TimeID;
    INSERT INTO planning.TimeID (FactoryID, ProductLineID, ProductID, TimeID, FormatID) VALUES (@FactoryID, @ProductLineID, @ProductID, @TimeID, COALESCE(@FormatID, ''));
    RETURN 200;
END
