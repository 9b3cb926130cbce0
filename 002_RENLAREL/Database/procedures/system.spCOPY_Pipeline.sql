-- copy a pipeline with its steps and schedules; '*' (or no target id) makes a new id; @OutputID = the copy's id
CREATE PROCEDURE system.spCOPY_Pipeline
    @SourcePipelineID NVARCHAR(50),
    @TargetPipelineID NVARCHAR(50) = '*',
    @OutputID NVARCHAR(50) = NULL OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM system.Pipeline WHERE PipelineID = @SourcePipelineID)
        RETURN 404;
    IF COALESCE(@TargetPipelineID, '') IN ('', '*')
        SELECT @TargetPipelineID = CAST(COALESCE(MAX(CAST(PipelineID AS INT)), 0) + 1 AS NVARCHAR(50)) FROM system.Pipeline;
    IF EXISTS (SELECT 1 FROM system.Pipeline WHERE PipelineID = @TargetPipelineID)
        RETURN 409;
    INSERT INTO system.Pipeline (PipelineID, PipelineName, PipelineDescription, PipelineDescriptionIconColor, EmailNotificationCODE, OrderOfDisplay)
    SELECT @TargetPipelineID, PipelineName, PipelineDescription, PipelineDescriptionIconColor, EmailNotificationCODE,
        (SELECT COALESCE(MAX(OrderOfDisplay), 0) + 1 FROM system.Pipeline)
    FROM system.Pipeline WHERE PipelineID = @SourcePipelineID;
    INSERT INTO system.PipelineStep (PipelineID, StepID, StepName, StepDescription, StepDataSourceID, RunConditionCODE, OrderOfExecution,
        TimeExecutionLimit, Active, StepCompanyIDsJSON, StepDetailsJSON)
    SELECT @TargetPipelineID, StepID, StepName, StepDescription, StepDataSourceID, RunConditionCODE, OrderOfExecution,
        TimeExecutionLimit, Active, StepCompanyIDsJSON, StepDetailsJSON
    FROM system.PipelineStep WHERE PipelineID = @SourcePipelineID;
    INSERT INTO system.PipelineSchedule (PipelineID, ScheduleID, ScheduleName, ScheduleDescription, ScheduleDetailsJSON, Active)
    SELECT @TargetPipelineID, ScheduleID, ScheduleName, ScheduleDescription, ScheduleDetailsJSON, Active
    FROM system.PipelineSchedule WHERE PipelineID = @SourcePipelineID;
    SET @OutputID = @TargetPipelineID;
    RETURN 200;
END
