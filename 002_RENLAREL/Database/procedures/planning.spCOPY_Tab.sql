-- copy a tab (and its layouts) to another (or the same) planning object
CREATE PROCEDURE planning.spCOPY_Tab
    @SourceFactoryID NVARCHAR(255) = '',
    @SourceProductLineID NVARCHAR(255) = '',
    @SourceProductID NVARCHAR(255) = '',
    @SourceTabID NVARCHAR(255),
    @TargetFactoryID NVARCHAR(255) = '',
    @TargetProductLineID NVARCHAR(255) = '',
    @TargetProductID NVARCHAR(255) = '',
    @TargetTabID NVARCHAR(255),
    @TargetOrderIndex INT = NULL,
    @TargetTabName NVARCHAR(255) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM planning.Tab WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID
        AND ProductID = @SourceProductID AND TabID = @SourceTabID)
        RETURN 404;
    IF COALESCE(@TargetTabID, '') = ''
        RETURN 400;
    IF EXISTS (SELECT 1 FROM planning.Tab WHERE FactoryID = @TargetFactoryID AND ProductLineID = @TargetProductLineID
        AND ProductID = @TargetProductID AND TabID = @TargetTabID)
        RETURN 409;
    INSERT INTO planning.Tab (FactoryID, ProductLineID, ProductID, TabID, OrderIndex, TabName, TabHint, TabText, SQLCommand,
        PresentationCODE, Datasource, ParameterJSON, IsVisibleBOOL)
    SELECT @TargetFactoryID, @TargetProductLineID, @TargetProductID, @TargetTabID, COALESCE(@TargetOrderIndex, OrderIndex),
        COALESCE(NULLIF(@TargetTabName, ''), TabName), TabHint, TabText, SQLCommand, PresentationCODE, Datasource, ParameterJSON, IsVisibleBOOL
    FROM planning.Tab WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID AND ProductID = @SourceProductID AND TabID = @SourceTabID;
    IF NOT EXISTS (SELECT 1 FROM planning.TabLayout WHERE FactoryID = @TargetFactoryID AND ProductLineID = @TargetProductLineID AND TabID = @TargetTabID)
        INSERT INTO planning.TabLayout (FactoryID, ProductLineID, TabID, LayoutID, LayoutName, LayoutJSON, LayoutOwner, OrderIndex)
        SELECT @TargetFactoryID, @TargetProductLineID, @TargetTabID, LayoutID, LayoutName, LayoutJSON, LayoutOwner, OrderIndex
        FROM planning.TabLayout WHERE FactoryID = @SourceFactoryID AND ProductLineID = @SourceProductLineID AND TabID = @SourceTabID;
    RETURN 200;
END
