-- insert or update a tab of a planning object
CREATE PROCEDURE planning.spPOST_Tab
    @FactoryID NVARCHAR(255) = '',
    @ProductLineID NVARCHAR(255) = '',
    @ProductID NVARCHAR(255) = '',
    @TabID NVARCHAR(255),
    @OrderIndex INT = 0,
    @TabName NVARCHAR(255) = NULL,
    @TabHint NVARCHAR(MAX) = NULL,
    @TabText NVARCHAR(MAX) = NULL,
    @SQLCommand NVARCHAR(MAX) = NULL,
    @PresentationCODE NVARCHAR(50) = NULL,
    @Datasource NVARCHAR(255) = NULL,
    @IsVisibleBOOL INT = 1,
    @ParameterJSON NVARCHAR(MAX) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET @FactoryID = COALESCE(@FactoryID, '');
    SET @ProductLineID = COALESCE(@ProductLineID, '');
    SET @ProductID = COALESCE(@ProductID, '');
    IF COALESCE(@TabID, '') = ''
        RETURN 400;
    DELETE FROM planning.Tab WHERE FactoryID = @FactoryID AND ProductLineID = @ProductLineID AND ProductID = @ProductID AND TabID = @TabID;
    INSERT INTO planning.Tab (FactoryID, ProductLineID, ProductID, TabID, OrderIndex, TabName, TabHint, TabText, SQLCommand,
        PresentationCODE, Datasource, ParameterJSON, IsVisibleBOOL)
    VALUES (@FactoryID, @ProductLineID, @ProductID, @TabID, COALESCE(@OrderIndex, 0), @TabName, @TabHint, @TabText, @SQLCommand,
        @PresentationCODE, @Datasource, @ParameterJSON, COALESCE(@IsVisibleBOOL, 1));
    RETURN 200;
END
