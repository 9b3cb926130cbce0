-- the log entries of pipeline executions and their steps, started at or after @DateFrom ('yyyy-MM-ddTHH:mm:ss.fffZ'; none = all),
-- of one execution or pipeline where given
CREATE PROCEDURE system.spGET_PipelineLog
    @DateFrom NVARCHAR(50) = NULL,
    @ExecutionID NVARCHAR(50) = '',
    @PipelineID NVARCHAR(50) = ''
AS
BEGIN
    SET NOCOUNT ON;
    SET @DateFrom = REPLACE(REPLACE(@DateFrom, 'T', ' '), 'Z', '');
    SELECT ExecutionID, ExecutionServerName, PipelineID, PipelineName, StepID, StatusCODE, StartedBy, StartTime, EndTime
    FROM system.PipelineLog
    WHERE (COALESCE(@DateFrom, '') = '' OR StartTime >= @DateFrom)
        AND (COALESCE(@ExecutionID, '') = '' OR ExecutionID = @ExecutionID)
        AND (COALESCE(@PipelineID, '') = '' OR PipelineID = @PipelineID)
    ORDER BY StartTime, ExecutionID, StepID;
    RETURN 200;
END
