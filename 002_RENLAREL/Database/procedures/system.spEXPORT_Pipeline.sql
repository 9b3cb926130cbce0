-- a pipeline with its steps and schedules as a T-SQL script, one line per row (column Command); importing it runs the script with
-- the line 'DECLARE @PipelineID ...' set to the target pipeline, which it replaces
CREATE PROCEDURE system.spEXPORT_Pipeline
    @PipelineID NVARCHAR(50)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM system.Pipeline WHERE PipelineID = @PipelineID)
        RETURN 404;
    SELECT Command FROM (
        SELECT 1 AS Part, 0 AS OrderIndex, '' AS ItemID,
            '-- RENLAREL pipeline ' + PipelineID + ': ' + COALESCE(PipelineName, '') AS Command
        FROM system.Pipeline WHERE PipelineID = @PipelineID
        UNION ALL
        SELECT 2, 0, '', 'DECLARE @PipelineID NVARCHAR(255) = N''' + REPLACE(PipelineID, '''', '''''') + ''''
        FROM system.Pipeline WHERE PipelineID = @PipelineID
        UNION ALL
        SELECT 3, 0, '', 'EXEC system.spDELETE_Pipeline @PipelineID = @PipelineID'
        UNION ALL
        SELECT 4, 0, '', 'EXEC system.spPOST_Pipeline @PipelineID = @PipelineID'
            + ', @PipelineName = ' + CASE WHEN PipelineName IS NULL THEN 'NULL' ELSE 'N''' + REPLACE(PipelineName, '''', '''''') + '''' END
            + ', @PipelineDescription = ' + CASE WHEN PipelineDescription IS NULL THEN 'NULL' ELSE 'N''' + REPLACE(PipelineDescription, '''', '''''') + '''' END
            + ', @PipelineDescriptionIconColor = ' + CASE WHEN PipelineDescriptionIconColor IS NULL THEN 'NULL' ELSE 'N''' + REPLACE(PipelineDescriptionIconColor, '''', '''''') + '''' END
            + ', @EmailNotificationCODE = ' + CASE WHEN EmailNotificationCODE IS NULL THEN 'NULL' ELSE 'N''' + REPLACE(EmailNotificationCODE, '''', '''''') + '''' END
            + ', @OrderOfDisplay = ' + CAST(OrderOfDisplay AS NVARCHAR(20))
            + ', @OutputID = @PipelineID OUTPUT'
        FROM system.Pipeline WHERE PipelineID = @PipelineID
        UNION ALL
        SELECT 5, OrderOfExecution, StepID, 'EXEC system.spPOST_PipelineStep @PipelineID = @PipelineID'
            + ', @StepID = N''' + REPLACE(StepID, '''', '''''') + ''''
            + ', @StepName = ' + CASE WHEN StepName IS NULL THEN 'NULL' ELSE 'N''' + REPLACE(StepName, '''', '''''') + '''' END
            + ', @StepDescription = ' + CASE WHEN StepDescription IS NULL THEN 'NULL' ELSE 'N''' + REPLACE(StepDescription, '''', '''''') + '''' END
            + ', @OrderOfExecution = ' + CAST(OrderOfExecution AS NVARCHAR(20))
            + ', @StepDataSourceID = ' + CASE WHEN StepDataSourceID IS NULL THEN 'NULL' ELSE 'N''' + REPLACE(StepDataSourceID, '''', '''''') + '''' END
            + ', @StepCompanyIDsJSON = ' + CASE WHEN StepCompanyIDsJSON IS NULL THEN 'NULL' ELSE 'N''' + REPLACE(StepCompanyIDsJSON, '''', '''''') + '''' END
            + ', @StepDetailsJSON = ' + CASE WHEN StepDetailsJSON IS NULL THEN 'NULL' ELSE 'N''' + REPLACE(StepDetailsJSON, '''', '''''') + '''' END
            + ', @TimeExecutionLimit = ' + COALESCE(CAST(TimeExecutionLimit AS NVARCHAR(20)), 'NULL')
            + ', @Active = ' + CAST(Active AS NVARCHAR(1))
            + ', @RunConditionCODE = ' + CASE WHEN RunConditionCODE IS NULL THEN 'NULL' ELSE 'N''' + REPLACE(RunConditionCODE, '''', '''''') + '''' END
        FROM system.PipelineStep WHERE PipelineID = @PipelineID
        UNION ALL
        SELECT 6, 0, ScheduleID, 'EXEC system.spPOST_PipelineSchedule @PipelineID = @PipelineID'
            + ', @ScheduleID = N''' + REPLACE(ScheduleID, '''', '''''') + ''''
            + ', @ScheduleName = ' + CASE WHEN ScheduleName IS NULL THEN 'NULL' ELSE 'N''' + REPLACE(ScheduleName, '''', '''''') + '''' END
            + ', @ScheduleDescription = ' + CASE WHEN ScheduleDescription IS NULL THEN 'NULL' ELSE 'N''' + REPLACE(ScheduleDescription, '''', '''''') + '''' END
            + ', @ScheduleDetailsJSON = ' + CASE WHEN ScheduleDetailsJSON IS NULL THEN 'NULL' ELSE 'N''' + REPLACE(ScheduleDetailsJSON, '''', '''''') + '''' END
            + ', @Active = ' + CAST(Active AS NVARCHAR(1))
        FROM system.PipelineSchedule WHERE PipelineID = @PipelineID
    ) AS script
    ORDER BY Part, OrderIndex, ItemID;
    RETURN 200;
END
