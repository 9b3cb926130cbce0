-- copy a dashboard; an empty @TargetDashboardId gives the copy the next free numeric id
CREATE PROCEDURE system.spCOPY_Dashboard
    @SourceDashboardId NVARCHAR(50),
    @TargetDashboardId NVARCHAR(50) = '',
    @OutputID NVARCHAR(50) = NULL OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM system.Dashboard WHERE DashboardID = @SourceDashboardId)
        RETURN 404;
    IF COALESCE(@TargetDashboardId, '') IN ('', '*')
        SELECT @TargetDashboardId = CAST(COALESCE(MAX(CAST(DashboardID AS INT)), 0) + 1 AS NVARCHAR(50)) FROM system.Dashboard;
    IF EXISTS (SELECT 1 FROM system.Dashboard WHERE DashboardID = @TargetDashboardId)
        RETURN 409;
    INSERT INTO system.Dashboard (DashboardID, DashboardName, DashboardDescription, LayoutDefinition)
    SELECT @TargetDashboardId, DashboardName, DashboardDescription, LayoutDefinition FROM system.Dashboard WHERE DashboardID = @SourceDashboardId;
    SET @OutputID = @TargetDashboardId;
    RETURN 200;
END
