-- give a factory (and everything below it) a new id
CREATE PROCEDURE sx_pf_MOVE_Factory
    @SourceFactoryID NVARCHAR(255),
    @TargetFactoryID NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM planning.Factory WHERE FactoryID = @SourceFactoryID)
        RETURN 404;
    IF COALESCE(@TargetFactoryID, '') = ''
        RETURN 400;
    IF EXISTS (SELECT 1 FROM planning.Factory WHERE FactoryID = @TargetFactoryID)
        RETURN 409;
    UPDATE planning.Factory SET FactoryID = @TargetFactoryID WHERE FactoryID = @SourceFactoryID;
    UPDATE planning.ProductLine SET FactoryID = @TargetFactoryID WHERE FactoryID = @SourceFactoryID;
    UPDATE planning.Product SET FactoryID = @TargetFactoryID WHERE FactoryID = @SourceFactoryID;
    UPDATE planning.Property SET FactoryID = @TargetFactoryID WHERE FactoryID = @SourceFactoryID;
    UPDATE planning.Tab SET FactoryID = @TargetFactoryID WHERE FactoryID = @SourceFactoryID;
    UPDATE planning.TabLayout SET FactoryID = @TargetFactoryID WHERE FactoryID = @SourceFactoryID;
    UPDATE planning.TimeID SET FactoryID = @TargetFactoryID WHERE FactoryID = @SourceFactoryID;
    UPDATE planning.ValueSeries SET FactoryID = @TargetFactoryID WHERE FactoryID = @SourceFactoryID;
    UPDATE planning.Value SET FactoryID = @TargetFactoryID WHERE FactoryID = @SourceFactoryID;
    UPDATE planning.ProductRange SET FactoryID = @TargetFactoryID WHERE FactoryID = @SourceFactoryID;
    UPDATE planning.Statement SET FactoryID = @TargetFactoryID WHERE FactoryID = @SourceFactoryID;
    RETURN 200;
END
