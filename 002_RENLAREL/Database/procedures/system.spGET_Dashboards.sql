-- all dashboards, or the one with @DashboardID (404 when there is none)
CREATE PROCEDURE system.spGET_Dashboards
    @DashboardID NVARCHAR(50) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF @DashboardID IS NOT NULL AND NOT EXISTS (SELECT 1 FROM system.Dashboard WHERE DashboardID = @DashboardID)
        RETURN 404;
    SELECT DashboardKey, DashboardID, DashboardName, DashboardDescription, LayoutDefinition
    FROM system.Dashboard
    WHERE @DashboardID IS NULL OR DashboardID = @DashboardID
    ORDER BY DashboardName, DashboardID;
    RETURN 200;
END
