SELECT ActionID, OrderIndex, Active, Name, Description, RequiresClusterWriteRights, RequiresWriteRights, Condition, ListSQL, ListLayout,
    SetCellValueAsFilter, ReloadListAfterChangingFilter, ActionSQL, ApplyFromField, SaveBeforeAction, SaveAfterAction,
    ReloadTreeAfterAction, ReloadDetailsAfterAction
FROM system.Action
ORDER BY OrderIndex, ActionID;
RETURN 200;
