-- insert or update a pipeline; '*' (or no id) makes a new one; @OutputID = its id
CREATE PROCEDURE system.spPOST_Pipeline
    @PipelineID NVARCHAR(50) = '*',
    @PipelineName NVARCHAR(255) = NULL,
    @PipelineDescription NVARCHAR(MAX) = NULL,
    @PipelineDescriptionIconColor NVARCHAR(50) = NULL,
    @OrderOfDisplay INT = NULL,
    @EmailNotificationCODE NVARCHAR(50) = NULL,
    @OutputID NVARCHAR(50) = NULL OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    IF COALESCE(@PipelineID, '') IN ('', '*')
        SELECT @PipelineID = CAST(COALESCE(MAX(CAST(PipelineID AS INT)), 0) + 1 AS NVARCHAR(50)) FROM system.Pipeline;
    IF EXISTS (SELECT 1 FROM system.Pipeline WHERE PipelineID = @PipelineID)
        UPDATE system.Pipeline SET PipelineName = @PipelineName, PipelineDescription = @PipelineDescription,
            PipelineDescriptionIconColor = @PipelineDescriptionIconColor, EmailNotificationCODE = @EmailNotificationCODE,
            OrderOfDisplay = COALESCE(@OrderOfDisplay, OrderOfDisplay)
        WHERE PipelineID = @PipelineID;
    ELSE
    BEGIN
        IF COALESCE(@OrderOfDisplay, 0) = 0
            SELECT @OrderOfDisplay = COALESCE(MAX(OrderOfDisplay), 0) + 1 FROM system.Pipeline;
        INSERT INTO system.Pipeline (PipelineID, PipelineName, PipelineDescription, PipelineDescriptionIconColor, EmailNotificationCODE, OrderOfDisplay)
        VALUES (@PipelineID, @PipelineName, @PipelineDescription, @PipelineDescriptionIconColor, @EmailNotificationCODE, @OrderOfDisplay);
    END
    SET @OutputID = @PipelineID;
    RETURN 200;
END
