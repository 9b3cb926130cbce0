-- move a product line with everything below it (to another factory and / or id)
CREATE PROCEDURE sx_pf_MOVE_ProductLine
    @SourceFactoryID NVARCHAR(255),
    @SourceProductLineID NVARCHAR(255),
    @TargetFactoryID NVARCHAR(255),
    @TargetProductLineID NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM planning.ProductLine WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID)
        RETURN 404;
    IF NOT EXISTS (SELECT 1 FROM planning.Factory WHERE FactoryID = @TargetFactoryID)
        RETURN 404;
    IF COALESCE(@TargetProductLineID, '') = ''
        RETURN 400;
    IF EXISTS (SELECT 1 FROM planning.ProductLine WHERE FactoryID = @TargetFactoryID AND ProductLineID = @TargetProductLineID)
        RETURN 409;
    UPDATE planning.ProductLine SET FactoryID = @TargetFactoryID, ProductLineID = @TargetProductLineID WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID;
    UPDATE planning.Product SET FactoryID = @TargetFactoryID, ProductLineID = @TargetProductLineID WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID;
    UPDATE planning.Property SET FactoryID = @TargetFactoryID, ProductLineID = @TargetProductLineID WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID;
    UPDATE planning.Tab SET FactoryID = @TargetFactoryID, ProductLineID = @TargetProductLineID WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID;
    UPDATE planning.TabLayout SET FactoryID = @TargetFactoryID, ProductLineID = @TargetProductLineID WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID;
    UPDATE planning.TimeID SET FactoryID = @TargetFactoryID, ProductLineID = @TargetProductLineID WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID;
    UPDATE planning.ValueSeries SET FactoryID = @TargetFactoryID, ProductLineID = @TargetProductLineID WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID;
    UPDATE planning.Value SET FactoryID = @TargetFactoryID, ProductLineID = @TargetProductLineID WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID;
    UPDATE planning.ProductRange SET FactoryID = @TargetFactoryID, ProductLineID = @TargetProductLineID WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID;
    UPDATE planning.Statement SET FactoryID = @TargetFactoryID, ProductLineID = @TargetProductLineID WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID;
    RETURN 200;
END
