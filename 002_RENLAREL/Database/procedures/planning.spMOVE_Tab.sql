-- rename (@NewTabID) and / or reorder (@NewOrderIndex) a tab; its layouts follow a rename
CREATE PROCEDURE planning.spMOVE_Tab
    @Factory NVARCHAR(255) = '',
    @ProductLine NVARCHAR(255) = '',
    @Product NVARCHAR(255) = '',
    @TabID NVARCHAR(255),
    @NewTabID NVARCHAR(255) = NULL,
    @NewOrderIndex INT = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET @Factory = COALESCE(@Factory, '');
    SET @ProductLine = COALESCE(@ProductLine, '');
    SET @Product = COALESCE(@Product, '');
    SET @NewTabID = COALESCE(NULLIF(@NewTabID, ''), @TabID);
    IF NOT EXISTS (SELECT 1 FROM planning.Tab WHERE FactoryID = @Factory AND ProductLineID = @ProductLine AND ProductID = @Product AND TabID = @TabID)
        RETURN 404;
    IF @NewTabID <> @TabID AND EXISTS (SELECT 1 FROM planning.Tab
        WHERE FactoryID = @Factory AND ProductLineID = @ProductLine AND ProductID = @Product AND TabID = @NewTabID)
        RETURN 409;
    UPDATE planning.Tab SET TabID = @NewTabID, OrderIndex = COALESCE(@NewOrderIndex, OrderIndex)
    WHERE FactoryID = @Factory AND ProductLineID = @ProductLine AND ProductID = @Product AND TabID = @TabID;
    IF @NewTabID <> @TabID AND NOT EXISTS (SELECT 1 FROM planning.TabLayout WHERE FactoryID = @Factory AND ProductLineID = @ProductLine AND TabID = @NewTabID)
        UPDATE planning.TabLayout SET TabID = @NewTabID WHERE FactoryID = @Factory AND ProductLineID = @ProductLine AND TabID = @TabID;
    RETURN 200;
END
