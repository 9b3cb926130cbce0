-- the log entries of pipeline executions and their steps (with the step's name; '' for the pipeline's own row), started
-- at or after @DateFrom ('yyyy-MM-ddTHH:mm:ss.fffZ'; none = all), of one execution or pipeline where given
CREATE PROCEDURE system.spGET_PipelineLog
    @DateFrom NVARCHAR(50) = NULL,
    @ExecutionID NVARCHAR(50) = '',
    @PipelineID NVARCHAR(50) = ''
AS
BEGIN
    SET NOCOUNT ON;
    SET @DateFrom = REPLACE(REPLACE(@DateFrom, 'T', ' '), 'Z', '');
    SELECT l.ExecutionID, l.ExecutionServerName, l.PipelineID, l.PipelineName, l.StepID, COALESCE(s.StepName, '') AS StepName, l.StatusCODE,
        l.StartedBy, l.StartTime, l.EndTime
    FROM system.PipelineLog l
    LEFT JOIN system.PipelineStep s ON s.PipelineID = l.PipelineID AND s.StepID = l.StepID
    WHERE (COALESCE(@DateFrom, '') = '' OR l.StartTime >= @DateFrom)
        AND (COALESCE(@ExecutionID, '') = '' OR l.ExecutionID = @ExecutionID)
        AND (COALESCE(@PipelineID, '') = '' OR l.PipelineID = @PipelineID)
    ORDER BY l.StartTime, l.ExecutionID, l.StepID;
    RETURN 200;
END
