-- the latest @RowCount API calls, newest first
CREATE PROCEDURE system.spGET_APILog
    @RowCount INT = 1000
AS
BEGIN
    SET NOCOUNT ON;
    SELECT LogTime, Username, HttpMethod, Route, StatusCode, DurationMs
    FROM system.APILog
    ORDER BY APILogKey DESC
    LIMIT COALESCE(@RowCount, 1000);
    RETURN 200;
END
