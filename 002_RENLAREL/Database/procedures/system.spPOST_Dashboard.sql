-- insert or update a dashboard; @DashboardID = '*' makes a new one (its id comes back in @OutputID);
-- parameters left out (a rename sends only the name) keep their values
CREATE PROCEDURE system.spPOST_Dashboard
    @DashboardID NVARCHAR(50) = '*',
    @DashboardName NVARCHAR(255) = NULL,
    @DashboardDescription NVARCHAR(MAX) = NULL,
    @LayoutDefinition VARBINARY(MAX) = NULL,
    @OutputID NVARCHAR(50) = NULL OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    IF COALESCE(@DashboardID, '') IN ('', '*')
        SELECT @DashboardID = CAST(COALESCE(MAX(CAST(DashboardID AS INT)), 0) + 1 AS NVARCHAR(50)) FROM system.Dashboard;
    IF EXISTS (SELECT 1 FROM system.Dashboard WHERE DashboardID = @DashboardID)
        UPDATE system.Dashboard SET DashboardName = COALESCE(@DashboardName, DashboardName), DashboardDescription = COALESCE(@DashboardDescription, DashboardDescription),
            LayoutDefinition = COALESCE(@LayoutDefinition, LayoutDefinition)
        WHERE DashboardID = @DashboardID;
    ELSE
        INSERT INTO system.Dashboard (DashboardID, DashboardName, DashboardDescription, LayoutDefinition)
        VALUES (@DashboardID, @DashboardName, @DashboardDescription, @LayoutDefinition);
    SET @OutputID = @DashboardID;
    RETURN 200;
END
