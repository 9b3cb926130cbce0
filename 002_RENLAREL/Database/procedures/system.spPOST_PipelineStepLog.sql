-- add a message to the log of a step of a pipeline execution; @LogTime comes as 'yyyy-MM-ddTHH:mm:ss.fffZ' (UTC), none = now
CREATE PROCEDURE system.spPOST_PipelineStepLog
    @ExecutionID NVARCHAR(50),
    @PipelineID NVARCHAR(50) = NULL,
    @StepID NVARCHAR(50) = NULL,
    @LogTime NVARCHAR(50) = NULL,
    @LogMessage NVARCHAR(MAX) = NULL,
    @LogLevelCODE NVARCHAR(20) = 'INFO'
AS
BEGIN
    SET NOCOUNT ON;
    IF COALESCE(@ExecutionID, '') = ''
        RETURN 400;
    INSERT INTO system.PipelineStepLog (ExecutionID, PipelineID, StepID, LogTime, LogLevelCODE, LogMessage)
    VALUES (@ExecutionID, @PipelineID, @StepID, COALESCE(REPLACE(REPLACE(@LogTime, 'T', ' '), 'Z', ''), GETUTCDATE()), COALESCE(@LogLevelCODE, 'INFO'), @LogMessage);
    RETURN 200;
END
