-- copy a step into a pipeline (the same or another) as its last step; '*' (or no target id) makes a new id; @OutputID = the copy's id
CREATE PROCEDURE system.spCOPY_PipelineStep
    @SourcePipelineID NVARCHAR(50),
    @SourceStepID NVARCHAR(50),
    @TargetPipelineID NVARCHAR(50),
    @TargetStepID NVARCHAR(50) = '*',
    @OutputID NVARCHAR(50) = NULL OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM system.PipelineStep WHERE PipelineID = @SourcePipelineID AND StepID = @SourceStepID)
        RETURN 404;
    IF NOT EXISTS (SELECT 1 FROM system.Pipeline WHERE PipelineID = @TargetPipelineID)
        RETURN 404;
    IF COALESCE(@TargetStepID, '') IN ('', '*')
        SELECT @TargetStepID = CAST(COALESCE(MAX(CAST(StepID AS INT)), 0) + 1 AS NVARCHAR(50)) FROM system.PipelineStep WHERE PipelineID = @TargetPipelineID;
    IF EXISTS (SELECT 1 FROM system.PipelineStep WHERE PipelineID = @TargetPipelineID AND StepID = @TargetStepID)
        RETURN 409;
    INSERT INTO system.PipelineStep (PipelineID, StepID, StepName, StepDescription, StepDataSourceID, RunConditionCODE, OrderOfExecution,
        TimeExecutionLimit, Active, StepCompanyIDsJSON, StepDetailsJSON)
    SELECT @TargetPipelineID, @TargetStepID, StepName, StepDescription, StepDataSourceID, RunConditionCODE,
        (SELECT COALESCE(MAX(OrderOfExecution), 0) + 1 FROM system.PipelineStep WHERE PipelineID = @TargetPipelineID),
        TimeExecutionLimit, Active, StepCompanyIDsJSON, StepDetailsJSON
    FROM system.PipelineStep WHERE PipelineID = @SourcePipelineID AND StepID = @SourceStepID;
    SET @OutputID = @TargetStepID;
    RETURN 200;
END
