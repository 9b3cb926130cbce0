-- apply a template product to a product: its value series (matched by id, or by short name with the flag) and time ids
CREATE PROCEDURE sx_pf_POST_Template
    @FactoryID NVARCHAR(255),
    @ProductLineID NVARCHAR(255),
    @ProductID NVARCHAR(255),
    @TemplateFactoryID NVARCHAR(255),
    @TemplateProductLineID NVARCHAR(255),
    @TemplateProductID NVARCHAR(255),
    @CompareByNameInsteadOfIDFlag INT = 0
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM planning.Product WHERE FactoryID = @TemplateFactoryID AND ProductLineID = @TemplateProductLineID AND ProductID = @TemplateProductID)
        RETURN 404;
    IF NOT EXISTS (SELECT 1 FROM planning.Product WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID)
        RETURN 404;
    CREATE TABLE #t AS SELECT FactoryID, ProductLineID, ProductID FROM planning.Product WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID;
    EXEC sx_pf_APPLY_Template @TemplateFactoryID = @TemplateFactoryID, @TemplateProductLineID = @TemplateProductLineID,
        @TemplateProductID = @TemplateProductID, @CompareByNameInsteadOfIDFlag = @CompareByNameInsteadOfIDFlag;
    DROP TABLE #t;
    RETURN 200;
END
