-- insert or update an action; @id = '*' makes a new one with the next free numeric id (given back in @OutputID)
CREATE PROCEDURE system.spPOST_Action
    @id NVARCHAR(50) = '*',
    @orderIndex BIGINT = 0,
    @active BIT = 1,
    @name NVARCHAR(255) = NULL,
    @description NVARCHAR(MAX) = NULL,
    @requiresClusterWriteRights BIT = 0,
    @requiresWriteRights BIT = 0,
    @condition NVARCHAR(MAX) = NULL,
    @listSql NVARCHAR(MAX) = NULL,
    @listLayout NVARCHAR(MAX) = NULL,
    @setCellValueAsFilter BIT = 0,
    @reloadFilterAfterChange BIT = 0,
    @actionSql NVARCHAR(MAX) = NULL,
    @applyFromField NVARCHAR(255) = NULL,
    @saveBeforeAction BIT = 0,
    @saveAfterAction BIT = 0,
    @reloadTreeAfterAction BIT = 0,
    @reloadDetailsAfterAction BIT = 0,
    @OutputID NVARCHAR(50) = NULL OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    IF COALESCE(@id, '') IN ('', '*')
        SELECT @id = CAST(COALESCE(MAX(CAST(ActionID AS INT)), 0) + 1 AS NVARCHAR(50)) FROM system.Action;
    DELETE FROM system.Action WHERE ActionID = @id;
    INSERT INTO system.Action (ActionID, OrderIndex, Active, Name, Description, RequiresClusterWriteRights, RequiresWriteRights, Condition,
        ListSQL, ListLayout, SetCellValueAsFilter, ReloadListAfterChangingFilter, ActionSQL, ApplyFromField, SaveBeforeAction,
        SaveAfterAction, ReloadTreeAfterAction, ReloadDetailsAfterAction)
    VALUES (@id, COALESCE(@orderIndex, 0), COALESCE(@active, 1), @name, @description, COALESCE(@requiresClusterWriteRights, 0),
        COALESCE(@requiresWriteRights, 0), COALESCE(@condition, ''), @listSql, @listLayout, COALESCE(@setCellValueAsFilter, 0),
        COALESCE(@reloadFilterAfterChange, 0), @actionSql, @applyFromField, COALESCE(@saveBeforeAction, 0), COALESCE(@saveAfterAction, 0),
        COALESCE(@reloadTreeAfterAction, 0), COALESCE(@reloadDetailsAfterAction, 0));
    SET @OutputID = @id;
    RETURN 200;
END
