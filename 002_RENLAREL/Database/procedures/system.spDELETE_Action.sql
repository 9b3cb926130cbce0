CREATE PROCEDURE system.spDELETE_Action
    @actionId NVARCHAR(50)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM system.Action WHERE ActionID = @actionId)
        RETURN 404;
    DELETE FROM system.Action WHERE ActionID = @actionId;
    RETURN 200;
END
