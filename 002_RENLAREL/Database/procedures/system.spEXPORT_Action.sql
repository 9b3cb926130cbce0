-- the actions named in @ActionIDs (comma separated; all when empty): JSON {"Actions": [...]} as ImportActionsFromJson
-- reads it back (one row, column Command), or with @OutputForSqlServer = SQL/1 one EXEC system.spPOST_Action row each
CREATE PROCEDURE system.spEXPORT_Action
    @ActionIDs NVARCHAR(MAX) = NULL,
    @OutputForSqlServer NVARCHAR(10) = 'JSON'
AS
BEGIN
    SET NOCOUNT ON;
    SET @ActionIDs = ',' || REPLACE(COALESCE(@ActionIDs, ''), ' ', '') || ',';
    IF @OutputForSqlServer IN ('SQL', '1')
    BEGIN
        SELECT 'EXEC system.spPOST_Action @id = ''*'', @orderIndex = ' || OrderIndex || ', @active = ' || Active
            || ', @name = ' || quote(Name) || ', @description = ' || quote(Description)
            || ', @requiresClusterWriteRights = ' || RequiresClusterWriteRights || ', @requiresWriteRights = ' || RequiresWriteRights
            || ', @condition = ' || quote(Condition) || ', @listSql = ' || quote(ListSQL) || ', @listLayout = ' || quote(ListLayout)
            || ', @setCellValueAsFilter = ' || SetCellValueAsFilter || ', @reloadFilterAfterChange = ' || ReloadListAfterChangingFilter
            || ', @actionSql = ' || quote(ActionSQL) || ', @applyFromField = ' || quote(ApplyFromField)
            || ', @saveBeforeAction = ' || SaveBeforeAction || ', @saveAfterAction = ' || SaveAfterAction
            || ', @reloadTreeAfterAction = ' || ReloadTreeAfterAction || ', @reloadDetailsAfterAction = ' || ReloadDetailsAfterAction || ';' AS Command
        FROM system.Action
        WHERE @ActionIDs = ',,' OR instr(@ActionIDs, ',' || ActionID || ',') > 0
        ORDER BY OrderIndex, ActionID;
        RETURN 200;
    END
    SELECT json_object('Actions', json((SELECT COALESCE(json_group_array(json(x.Item)), '[]') FROM (
        SELECT json_object('ActionID', ActionID, 'OrderIndex', OrderIndex, 'Active', json(CASE WHEN Active = 1 THEN 'true' ELSE 'false' END),
            'Name', Name, 'Description', Description,
            'RequiresClusterWriteRights', json(CASE WHEN RequiresClusterWriteRights = 1 THEN 'true' ELSE 'false' END),
            'RequiresWriteRights', json(CASE WHEN RequiresWriteRights = 1 THEN 'true' ELSE 'false' END),
            'Condition', Condition, 'ListSQL', ListSQL, 'ListLayout', ListLayout,
            'SetCellValueAsFilter', json(CASE WHEN SetCellValueAsFilter = 1 THEN 'true' ELSE 'false' END),
            'ReloadListAfterChangingFilter', json(CASE WHEN ReloadListAfterChangingFilter = 1 THEN 'true' ELSE 'false' END),
            'ActionSQL', ActionSQL, 'ApplyFromField', ApplyFromField,
            'SaveBeforeAction', json(CASE WHEN SaveBeforeAction = 1 THEN 'true' ELSE 'false' END),
            'SaveAfterAction', json(CASE WHEN SaveAfterAction = 1 THEN 'true' ELSE 'false' END),
            'ReloadTreeAfterAction', json(CASE WHEN ReloadTreeAfterAction = 1 THEN 'true' ELSE 'false' END),
            'ReloadDetailsAfterAction', json(CASE WHEN ReloadDetailsAfterAction = 1 THEN 'true' ELSE 'false' END)) AS Item
        FROM system.Action
        WHERE @ActionIDs = ',,' OR instr(@ActionIDs, ',' || ActionID || ',') > 0
        ORDER BY OrderIndex, ActionID) x))) AS Command;
    RETURN 200;
END
