CREATE PROCEDURE system.spPOST_ActionLog
    @actionExecutionUser NVARCHAR(256) = NULL,
    @actionID NVARCHAR(50) = NULL,
    @actionStartLocation NVARCHAR(MAX) = NULL,
    @actionExecutionType NVARCHAR(50) = NULL,
    @actionExecutionSQL NVARCHAR(MAX) = NULL,
    @Username NVARCHAR(256) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO system.ActionLog (ExecutionUser, ActionID, StartLocation, ExecutionTime, ExecutionType, ExecutionSQL)
    VALUES (COALESCE(@actionExecutionUser, @Username), @actionID, @actionStartLocation, GETUTCDATE(), @actionExecutionType, @actionExecutionSQL);
    RETURN 200;
END
