-- the messages of the steps of pipeline executions ('' or none = all), with the step's name and its execution status and times
CREATE PROCEDURE system.spGET_PipelineStepLog
    @PipelineID NVARCHAR(50) = '',
    @ExecutionID NVARCHAR(50) = '',
    @StepID NVARCHAR(50) = ''
AS
BEGIN
    SET NOCOUNT ON;
    SELECT l.ExecutionID, l.PipelineID, l.StepID, s.StepName, e.StatusCODE, l.LogMessage, l.LogLevelCODE,
        e.StartTime, e.EndTime, l.LogTime
    FROM system.PipelineStepLog l
    LEFT JOIN system.PipelineStep s ON s.PipelineID = l.PipelineID AND s.StepID = l.StepID
    LEFT JOIN system.PipelineLog e ON e.ExecutionID = l.ExecutionID AND e.StepID = l.StepID
    WHERE (COALESCE(@PipelineID, '') = '' OR l.PipelineID = @PipelineID)
        AND (COALESCE(@ExecutionID, '') = '' OR l.ExecutionID = @ExecutionID)
        AND (COALESCE(@StepID, '') = '' OR l.StepID = @StepID)
    ORDER BY l.LogTime, l.PipelineStepLogKey;
    RETURN 200;
END
