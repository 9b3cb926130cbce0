CREATE PROCEDURE system.spDELETE_Report
    @ReportID NVARCHAR(50)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM system.Report WHERE ReportID = @ReportID)
        RETURN 404;
    DELETE FROM system.Report WHERE ReportID = @ReportID;
    RETURN 200;
END
