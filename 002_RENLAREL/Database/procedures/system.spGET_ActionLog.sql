SELECT ExecutionUser, ActionID, StartLocation, ExecutionTime, ExecutionType, ExecutionSQL
FROM system.ActionLog
ORDER BY ActionLogKey DESC;
RETURN 200;
