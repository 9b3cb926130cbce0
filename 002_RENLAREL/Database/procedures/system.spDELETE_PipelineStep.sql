-- delete a step of a pipeline
CREATE PROCEDURE system.spDELETE_PipelineStep
    @PipelineID NVARCHAR(50),
    @StepID NVARCHAR(50)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM system.PipelineStep WHERE PipelineID = @PipelineID AND StepID = @StepID)
        RETURN 404;
    DELETE FROM system.PipelineStep WHERE PipelineID = @PipelineID AND StepID = @StepID;
    RETURN 200;
END
