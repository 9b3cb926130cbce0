-- copy an action; @actionID = '*' gives the copy the next free numeric id
CREATE PROCEDURE system.spCOPY_Action
    @sourceActionID NVARCHAR(50),
    @actionID NVARCHAR(50) = '*',
    @OutputID NVARCHAR(50) = NULL OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM system.Action WHERE ActionID = @sourceActionID)
        RETURN 404;
    IF COALESCE(@actionID, '') IN ('', '*')
        SELECT @actionID = CAST(COALESCE(MAX(CAST(ActionID AS INT)), 0) + 1 AS NVARCHAR(50)) FROM system.Action;
    IF EXISTS (SELECT 1 FROM system.Action WHERE ActionID = @actionID)
        RETURN 409;
    INSERT INTO system.Action (ActionID, OrderIndex, Active, Name, Description, RequiresClusterWriteRights, RequiresWriteRights, Condition,
        ListSQL, ListLayout, SetCellValueAsFilter, ReloadListAfterChangingFilter, ActionSQL, ApplyFromField, SaveBeforeAction,
        SaveAfterAction, ReloadTreeAfterAction, ReloadDetailsAfterAction)
    SELECT @actionID, OrderIndex, Active, Name, Description, RequiresClusterWriteRights, RequiresWriteRights, Condition,
        ListSQL, ListLayout, SetCellValueAsFilter, ReloadListAfterChangingFilter, ActionSQL, ApplyFromField, SaveBeforeAction,
        SaveAfterAction, ReloadTreeAfterAction, ReloadDetailsAfterAction
    FROM system.Action WHERE ActionID = @sourceActionID;
    SET @OutputID = @actionID;
    RETURN 200;
END
