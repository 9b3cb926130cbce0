-- delete a schedule of a pipeline
CREATE PROCEDURE system.spDELETE_PipelineSchedule
    @PipelineID NVARCHAR(50),
    @ScheduleID NVARCHAR(50)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM system.PipelineSchedule WHERE PipelineID = @PipelineID AND ScheduleID = @ScheduleID)
        RETURN 404;
    DELETE FROM system.PipelineSchedule WHERE PipelineID = @PipelineID AND ScheduleID = @ScheduleID;
    RETURN 200;
END
