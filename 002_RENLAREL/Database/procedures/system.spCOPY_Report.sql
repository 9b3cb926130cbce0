-- copy a report; an empty @TargetItemId gives the copy the next free numeric id
CREATE PROCEDURE system.spCOPY_Report
    @SourceItemId NVARCHAR(50),
    @TargetItemId NVARCHAR(50) = '',
    @OutputID NVARCHAR(50) = NULL OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM system.Report WHERE ReportID = @SourceItemId)
        RETURN 404;
    IF COALESCE(@TargetItemId, '') IN ('', '*')
        SELECT @TargetItemId = CAST(COALESCE(MAX(CAST(ReportID AS INT)), 0) + 1 AS NVARCHAR(50)) FROM system.Report;
    IF EXISTS (SELECT 1 FROM system.Report WHERE ReportID = @TargetItemId)
        RETURN 409;
    INSERT INTO system.Report (ReportID, ReportName, ReportDescription, LayoutDefinition)
    SELECT @TargetItemId, ReportName, ReportDescription, LayoutDefinition FROM system.Report WHERE ReportID = @SourceItemId;
    SET @OutputID = @TargetItemId;
    RETURN 200;
END
