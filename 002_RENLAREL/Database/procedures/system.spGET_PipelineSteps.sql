-- the steps of a pipeline in the order they run, or the one @StepID names ('' = all)
CREATE PROCEDURE system.spGET_PipelineSteps
    @PipelineID NVARCHAR(50) = '',
    @StepID NVARCHAR(50) = ''
AS
BEGIN
    SET NOCOUNT ON;
    SELECT PipelineID, StepID, StepName, StepDescription, StepDataSourceID,
        CAST(json_extract(CASE WHEN json_valid(StepDetailsJSON) THEN StepDetailsJSON END, '$.ModuleID') AS NVARCHAR(100)) AS ModuleID,
        RunConditionCODE, OrderOfExecution, TimeExecutionLimit, Active, StepCompanyIDsJSON, StepDetailsJSON
    FROM system.PipelineStep
    WHERE (COALESCE(@PipelineID, '') = '' OR PipelineID = @PipelineID)
        AND (COALESCE(@StepID, '') = '' OR StepID = @StepID)
    ORDER BY PipelineID, OrderOfExecution, StepID;
    RETURN 200;
END
