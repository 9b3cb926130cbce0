-- the schedules of all pipelines or of one ('' = all), or the one @ScheduleID names
CREATE PROCEDURE system.spGET_PipelineSchedules
    @PipelineID NVARCHAR(50) = '',
    @ScheduleID NVARCHAR(50) = ''
AS
BEGIN
    SET NOCOUNT ON;
    SELECT PipelineID, ScheduleID, ScheduleName, ScheduleDescription, Active, ScheduleDetailsJSON
    FROM system.PipelineSchedule
    WHERE (COALESCE(@PipelineID, '') = '' OR PipelineID = @PipelineID)
        AND (COALESCE(@ScheduleID, '') = '' OR ScheduleID = @ScheduleID)
    ORDER BY PipelineID, ScheduleID;
    RETURN 200;
END
