-- insert or update a schedule of a pipeline; '*' (or no id) makes a new one; @OutputID = its id
CREATE PROCEDURE system.spPOST_PipelineSchedule
    @PipelineID NVARCHAR(50),
    @ScheduleID NVARCHAR(50) = '*',
    @ScheduleName NVARCHAR(255) = NULL,
    @ScheduleDescription NVARCHAR(MAX) = NULL,
    @ScheduleDetailsJSON NVARCHAR(MAX) = NULL,
    @Active BIT = 1,
    @OutputID NVARCHAR(50) = NULL OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM system.Pipeline WHERE PipelineID = @PipelineID)
        RETURN 404;
    IF COALESCE(@ScheduleID, '') IN ('', '*')
        SELECT @ScheduleID = CAST(COALESCE(MAX(CAST(ScheduleID AS INT)), 0) + 1 AS NVARCHAR(50)) FROM system.PipelineSchedule WHERE PipelineID = @PipelineID;
    IF EXISTS (SELECT 1 FROM system.PipelineSchedule WHERE PipelineID = @PipelineID AND ScheduleID = @ScheduleID)
        UPDATE system.PipelineSchedule SET ScheduleName = @ScheduleName, ScheduleDescription = @ScheduleDescription,
            ScheduleDetailsJSON = @ScheduleDetailsJSON, Active = COALESCE(@Active, Active)
        WHERE PipelineID = @PipelineID AND ScheduleID = @ScheduleID;
    ELSE
        INSERT INTO system.PipelineSchedule (PipelineID, ScheduleID, ScheduleName, ScheduleDescription, ScheduleDetailsJSON, Active)
        VALUES (@PipelineID, @ScheduleID, @ScheduleName, @ScheduleDescription, @ScheduleDetailsJSON, COALESCE(@Active, 1));
    SET @OutputID = @ScheduleID;
    RETURN 200;
END
