-- move a product (to another product line and / or id) with its PDT, properties, tabs and statements
CREATE PROCEDURE sx_pf_MOVE_Product
    @SourceFactoryID NVARCHAR(255),
    @SourceProductLineID NVARCHAR(255),
    @SourceProductID NVARCHAR(255),
    @TargetFactoryID NVARCHAR(255),
    @TargetProductLineID NVARCHAR(255),
    @TargetProductID NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM planning.Product WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID AND ProductID = @SourceProductID)
        RETURN 404;
    IF NOT EXISTS (SELECT 1 FROM planning.ProductLine WHERE FactoryID = @TargetFactoryID AND ProductLineID = @TargetProductLineID)
        RETURN 404;
    IF COALESCE(@TargetProductID, '') = ''
        RETURN 400;
    IF EXISTS (SELECT 1 FROM planning.Product WHERE FactoryID = @TargetFactoryID AND ProductLineID = @TargetProductLineID AND ProductID = @TargetProductID)
        RETURN 409;
    UPDATE planning.Product SET FactoryID = @TargetFactoryID, ProductLineID = @TargetProductLineID, ProductID = @TargetProductID WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID AND ProductID = @SourceProductID;
    UPDATE planning.Property SET FactoryID = @TargetFactoryID, ProductLineID = @TargetProductLineID, ProductID = @TargetProductID WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID AND ProductID = @SourceProductID;
    UPDATE planning.Tab SET FactoryID = @TargetFactoryID, ProductLineID = @TargetProductLineID, ProductID = @TargetProductID WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID AND ProductID = @SourceProductID;
    UPDATE planning.TimeID SET FactoryID = @TargetFactoryID, ProductLineID = @TargetProductLineID, ProductID = @TargetProductID WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID AND ProductID = @SourceProductID;
    UPDATE planning.ValueSeries SET FactoryID = @TargetFactoryID, ProductLineID = @TargetProductLineID, ProductID = @TargetProductID WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID AND ProductID = @SourceProductID;
    UPDATE planning.Value SET FactoryID = @TargetFactoryID, ProductLineID = @TargetProductLineID, ProductID = @TargetProductID WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID AND ProductID = @SourceProductID;
    UPDATE planning.ProductRange SET FactoryID = @TargetFactoryID, ProductLineID = @TargetProductLineID, ProductID = @TargetProductID WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID AND ProductID = @SourceProductID;
    UPDATE planning.Statement SET FactoryID = @TargetFactoryID, ProductLineID = @TargetProductLineID, ProductID = @TargetProductID WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID AND ProductID = @SourceProductID;
    RETURN 200;
END
