-- a tab and its layouts as a SQL script (one line per row, column Command): DECLARE lines for @Username and the ids
-- (an import replaces them with the target's), then the EXEC statements that recreate it
CREATE PROCEDURE planning.spEXPORT_Tab
    @Factory NVARCHAR(255) = '',
    @ProductLine NVARCHAR(255) = '',
    @Product NVARCHAR(255) = '',
    @TabID NVARCHAR(255),
    @Username NVARCHAR(256) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET @Factory = COALESCE(@Factory, '');
    SET @ProductLine = COALESCE(@ProductLine, '');
    SET @Product = COALESCE(@Product, '');
    IF NOT EXISTS (SELECT 1 FROM planning.Tab WHERE FactoryID = @Factory AND ProductLineID = @ProductLine AND ProductID = @Product AND TabID = @TabID)
        RETURN 404;
    SELECT 'DECLARE @Username		NVARCHAR(255)	= ' || quote(COALESCE(@Username, '')) AS Command
    UNION ALL SELECT 'DECLARE @FactoryID		NVARCHAR(255)	= ' || quote(@Factory)
    UNION ALL SELECT 'DECLARE @ProductLineID		NVARCHAR(255)	= ' || quote(@ProductLine)
    UNION ALL SELECT 'DECLARE @ProductID		NVARCHAR(255)	= ' || quote(@Product)
    UNION ALL SELECT 'DECLARE @TabID		NVARCHAR(255)	= ' || quote(@TabID)
    UNION ALL
    SELECT 'EXEC planning.spPOST_Tab @FactoryID = @FactoryID, @ProductLineID = @ProductLineID, @ProductID = @ProductID, @TabID = @TabID' || ', @OrderIndex = ' || OrderIndex
        || ', @TabName = ' || quote(TabName) || ', @TabHint = ' || quote(TabHint) || ', @TabText = ' || quote(TabText)
        || ', @SQLCommand = ' || quote(SQLCommand) || ', @PresentationCODE = ' || quote(PresentationCODE)
        || ', @Datasource = ' || quote(Datasource) || ', @IsVisibleBOOL = ' || IsVisibleBOOL || ', @ParameterJSON = ' || quote(ParameterJSON) || ';'
    FROM planning.Tab WHERE FactoryID = @Factory AND ProductLineID = @ProductLine AND ProductID = @Product AND TabID = @TabID
    UNION ALL
    SELECT 'EXEC planning.spPOST_TabLayout @FactoryID = @FactoryID, @ProductLineID = @ProductLineID, @TabID = @TabID, @LayoutID = ' || quote(LayoutID) || ', @LayoutName = ' || quote(LayoutName)
        || ', @LayoutJSON = ' || quote(LayoutJSON) || ', @OrderIndex = ' || OrderIndex || ', @LayoutOwner = ' || quote(LayoutOwner) || ';'
    FROM planning.TabLayout WHERE FactoryID = @Factory AND ProductLineID = @ProductLine AND TabID = @TabID;
    RETURN 200;
END
