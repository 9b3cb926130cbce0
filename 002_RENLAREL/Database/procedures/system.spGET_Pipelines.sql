-- all pipelines, or the one @PipelineID names ('' = all)
CREATE PROCEDURE system.spGET_Pipelines
    @PipelineID NVARCHAR(50) = ''
AS
BEGIN
    SET NOCOUNT ON;
    SELECT PipelineID, PipelineName, PipelineDescription, PipelineDescriptionIconColor, EmailNotificationCODE, OrderOfDisplay
    FROM system.Pipeline
    WHERE COALESCE(@PipelineID, '') = '' OR PipelineID = @PipelineID
    ORDER BY OrderOfDisplay, PipelineID;
    RETURN 200;
END
