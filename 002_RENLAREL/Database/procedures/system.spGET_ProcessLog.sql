-- the latest @Top pipeline executions as processes: name, status, times (the start also as its timestamp) and the last message their steps logged
CREATE PROCEDURE system.spGET_ProcessLog
    @Top INT = 1000
AS
BEGIN
    SET NOCOUNT ON;
    SELECT COALESCE(e.PipelineName, e.PipelineID) AS ProcessName, e.StatusCODE,
        (SELECT l.LogMessage FROM system.PipelineStepLog l WHERE l.ExecutionID = e.ExecutionID
         ORDER BY l.LogTime DESC, l.PipelineStepLogKey DESC LIMIT 1) AS LogMessage,
        e.StartTime, e.EndTime, e.StartTime AS Timestamp
    FROM system.PipelineLog e
    WHERE e.StepID = ''
    ORDER BY e.StartTime DESC
    LIMIT COALESCE(@Top, 1000);
    RETURN 200;
END
