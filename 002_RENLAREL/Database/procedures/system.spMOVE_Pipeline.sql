-- rename a pipeline (its steps and schedules go with it)
CREATE PROCEDURE system.spMOVE_Pipeline
    @SourcePipelineID NVARCHAR(50),
    @TargetPipelineID NVARCHAR(50)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM system.Pipeline WHERE PipelineID = @SourcePipelineID)
        RETURN 404;
    IF COALESCE(@TargetPipelineID, '') IN ('', '*')
        RETURN 400;
    IF @TargetPipelineID = @SourcePipelineID
        RETURN 200;
    IF EXISTS (SELECT 1 FROM system.Pipeline WHERE PipelineID = @TargetPipelineID)
        RETURN 409;
    UPDATE system.Pipeline SET PipelineID = @TargetPipelineID WHERE PipelineID = @SourcePipelineID;
    UPDATE system.PipelineStep SET PipelineID = @TargetPipelineID WHERE PipelineID = @SourcePipelineID;
    UPDATE system.PipelineSchedule SET PipelineID = @TargetPipelineID WHERE PipelineID = @SourcePipelineID;
    RETURN 200;
END
