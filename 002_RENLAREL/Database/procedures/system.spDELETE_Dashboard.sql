CREATE PROCEDURE system.spDELETE_Dashboard
    @DashboardID NVARCHAR(50)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM system.Dashboard WHERE DashboardID = @DashboardID)
        RETURN 404;
    DELETE FROM system.Dashboard WHERE DashboardID = @DashboardID;
    RETURN 200;
END
