-- insert or update a step of a pipeline; '*' (or no id) makes a new one; @OutputID = its id
CREATE PROCEDURE system.spPOST_PipelineStep
    @PipelineID NVARCHAR(50),
    @StepID NVARCHAR(50) = '*',
    @StepName NVARCHAR(255) = NULL,
    @StepDescription NVARCHAR(MAX) = NULL,
    @OrderOfExecution INT = NULL,
    @StepDataSourceID NVARCHAR(50) = NULL,
    @StepCompanyIDsJSON NVARCHAR(MAX) = NULL,
    @StepDetailsJSON NVARCHAR(MAX) = NULL,
    @TimeExecutionLimit INT = NULL,
    @Active BIT = 1,
    @RunConditionCODE NVARCHAR(50) = NULL,
    @OutputID NVARCHAR(50) = NULL OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM system.Pipeline WHERE PipelineID = @PipelineID)
        RETURN 404;
    IF COALESCE(@StepID, '') IN ('', '*')
        SELECT @StepID = CAST(COALESCE(MAX(CAST(StepID AS INT)), 0) + 1 AS NVARCHAR(50)) FROM system.PipelineStep WHERE PipelineID = @PipelineID;
    IF EXISTS (SELECT 1 FROM system.PipelineStep WHERE PipelineID = @PipelineID AND StepID = @StepID)
        UPDATE system.PipelineStep SET StepName = @StepName, StepDescription = @StepDescription,
            OrderOfExecution = COALESCE(@OrderOfExecution, OrderOfExecution), StepDataSourceID = @StepDataSourceID,
            StepCompanyIDsJSON = @StepCompanyIDsJSON, StepDetailsJSON = @StepDetailsJSON, TimeExecutionLimit = @TimeExecutionLimit,
            Active = COALESCE(@Active, Active), RunConditionCODE = @RunConditionCODE
        WHERE PipelineID = @PipelineID AND StepID = @StepID;
    ELSE
    BEGIN
        IF @OrderOfExecution IS NULL
            SELECT @OrderOfExecution = COALESCE(MAX(OrderOfExecution), 0) + 1 FROM system.PipelineStep WHERE PipelineID = @PipelineID;
        INSERT INTO system.PipelineStep (PipelineID, StepID, StepName, StepDescription, StepDataSourceID, RunConditionCODE, OrderOfExecution,
            TimeExecutionLimit, Active, StepCompanyIDsJSON, StepDetailsJSON)
        VALUES (@PipelineID, @StepID, @StepName, @StepDescription, @StepDataSourceID, @RunConditionCODE, @OrderOfExecution,
            @TimeExecutionLimit, COALESCE(@Active, 1), @StepCompanyIDsJSON, @StepDetailsJSON);
    END
    SET @OutputID = @StepID;
    RETURN 200;
END
