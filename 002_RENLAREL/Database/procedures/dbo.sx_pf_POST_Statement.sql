-- record a statement (comment) of the calling user on a product
CREATE PROCEDURE sx_pf_POST_Statement
    @FactoryID NVARCHAR(255),
    @ProductLineID NVARCHAR(255),
    @ProductID NVARCHAR(255),
    @ActionType NVARCHAR(100) = NULL,
    @Statement NVARCHAR(MAX) = NULL,
    @IPAddresses NVARCHAR(255) = NULL,
    @PCName NVARCHAR(255) = NULL,
    @ProcessorCode NVARCHAR(255) = NULL,
    @IsDeleted INT = 0,
    @IsResolved INT = 0,
    @Username NVARCHAR(256) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM planning.Product WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID)
        RETURN 404;
    INSERT INTO planning.Statement (FactoryID, ProductLineID, ProductID, ActionType, Statement, IPAddresses, PCName, ProcessorCode, IsDeleted, IsResolved, UserName, Timestamp)
    VALUES (@FactoryID, @ProductLineID, @ProductID, @ActionType, @Statement, @IPAddresses, @PCName, @ProcessorCode, COALESCE(@IsDeleted, 0),
        COALESCE(@IsResolved, 0), COALESCE(@Username, SUSER_SNAME()), GETUTCDATE());
    RETURN 200;
END
