-- all reports, or the one with @ReportID (404 when there is none)
CREATE PROCEDURE system.spGET_Reports
    @ReportID NVARCHAR(50) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF @ReportID IS NOT NULL AND NOT EXISTS (SELECT 1 FROM system.Report WHERE ReportID = @ReportID)
        RETURN 404;
    SELECT ReportKey, ReportID, ReportName, ReportDescription, LayoutDefinition
    FROM system.Report
    WHERE @ReportID IS NULL OR ReportID = @ReportID
    ORDER BY ReportName, ReportID;
    RETURN 200;
END
