-- delete a pipeline with its steps and schedules (its execution logs stay)
CREATE PROCEDURE system.spDELETE_Pipeline
    @PipelineID NVARCHAR(50)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM system.Pipeline WHERE PipelineID = @PipelineID)
        RETURN 404;
    DELETE FROM system.PipelineStep WHERE PipelineID = @PipelineID;
    DELETE FROM system.PipelineSchedule WHERE PipelineID = @PipelineID;
    DELETE FROM system.Pipeline WHERE PipelineID = @PipelineID;
    RETURN 200;
END
