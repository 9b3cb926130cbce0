-- insert or update a report; @ReportID = '*' makes a new one (its id comes back in @OutputID);
-- parameters left out (a rename sends only the name) keep their values
CREATE PROCEDURE system.spPOST_Report
    @ReportID NVARCHAR(50) = '*',
    @ReportName NVARCHAR(255) = NULL,
    @Description NVARCHAR(MAX) = NULL,
    @LayoutDefinition VARBINARY(MAX) = NULL,
    @OutputID NVARCHAR(50) = NULL OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    IF COALESCE(@ReportID, '') IN ('', '*')
        SELECT @ReportID = CAST(COALESCE(MAX(CAST(ReportID AS INT)), 0) + 1 AS NVARCHAR(50)) FROM system.Report;
    IF EXISTS (SELECT 1 FROM system.Report WHERE ReportID = @ReportID)
        UPDATE system.Report SET ReportName = COALESCE(@ReportName, ReportName), ReportDescription = COALESCE(@Description, ReportDescription),
            LayoutDefinition = COALESCE(@LayoutDefinition, LayoutDefinition)
        WHERE ReportID = @ReportID;
    ELSE
        INSERT INTO system.Report (ReportID, ReportName, ReportDescription, LayoutDefinition)
        VALUES (@ReportID, @ReportName, @Description, @LayoutDefinition);
    SET @OutputID = @ReportID;
    RETURN 200;
END
