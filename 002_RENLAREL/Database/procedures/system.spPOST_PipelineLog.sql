-- write the log entry of a pipeline execution (@StepID '') or of one of its steps: insert, or update what is given;
-- '*' (or no id) starts a new execution; @OutputID = the execution id; times come as 'yyyy-MM-ddTHH:mm:ss.fffZ' (UTC)
CREATE PROCEDURE system.spPOST_PipelineLog
    @ExecutionID NVARCHAR(50) = '*',
    @ExecutionServerName NVARCHAR(255) = NULL,
    @PipelineID NVARCHAR(50) = NULL,
    @PipelineName NVARCHAR(255) = NULL,
    @StepID NVARCHAR(50) = '',
    @StatusCODE NVARCHAR(50) = NULL,
    @StartedBy NVARCHAR(256) = NULL,
    @StartTime NVARCHAR(50) = NULL,
    @EndTime NVARCHAR(50) = NULL,
    @OutputID NVARCHAR(50) = NULL OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    SET @StepID = COALESCE(@StepID, '');
    SET @StartTime = REPLACE(REPLACE(@StartTime, 'T', ' '), 'Z', '');
    SET @EndTime = REPLACE(REPLACE(@EndTime, 'T', ' '), 'Z', '');
    IF COALESCE(@ExecutionID, '') IN ('', '*')
        SELECT @ExecutionID = CAST(COALESCE(MAX(CAST(ExecutionID AS INT)), 0) + 1 AS NVARCHAR(50)) FROM system.PipelineLog;
    IF EXISTS (SELECT 1 FROM system.PipelineLog WHERE ExecutionID = @ExecutionID AND StepID = @StepID)
        UPDATE system.PipelineLog SET StatusCODE = COALESCE(@StatusCODE, StatusCODE), StartTime = COALESCE(@StartTime, StartTime),
            EndTime = COALESCE(@EndTime, EndTime), ExecutionServerName = COALESCE(@ExecutionServerName, ExecutionServerName),
            StartedBy = COALESCE(@StartedBy, StartedBy), PipelineName = COALESCE(@PipelineName, PipelineName)
        WHERE ExecutionID = @ExecutionID AND StepID = @StepID;
    ELSE
    BEGIN
        IF COALESCE(@PipelineID, '') = ''
            SELECT @PipelineID = PipelineID FROM system.PipelineLog WHERE ExecutionID = @ExecutionID AND StepID = '';
        IF @PipelineName IS NULL
            SELECT @PipelineName = PipelineName FROM system.Pipeline WHERE PipelineID = @PipelineID;
        INSERT INTO system.PipelineLog (ExecutionID, StepID, PipelineID, PipelineName, ExecutionServerName, StatusCODE, StartedBy, StartTime, EndTime)
        VALUES (@ExecutionID, @StepID, @PipelineID, @PipelineName, @ExecutionServerName, @StatusCODE, @StartedBy, @StartTime, @EndTime);
    END
    SET @OutputID = @ExecutionID;
    RETURN 200;
END
