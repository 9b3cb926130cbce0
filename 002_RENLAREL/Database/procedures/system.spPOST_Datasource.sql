-- insert or update a data source (its id is chosen by the caller)
CREATE PROCEDURE system.spPOST_Datasource
    @DataSourceID NVARCHAR(50),
    @DataSourceName NVARCHAR(255) = NULL,
    @SourceType NVARCHAR(50) = NULL,
    @ConnectionValuesJSON NVARCHAR(MAX) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF COALESCE(@DataSourceID, '') = ''
        RETURN 400;
    IF EXISTS (SELECT 1 FROM system.Datasource WHERE DataSourceID = @DataSourceID)
        UPDATE system.Datasource SET DataSourceName = @DataSourceName, SourceType = @SourceType, ConnectionValuesJSON = @ConnectionValuesJSON
        WHERE DataSourceID = @DataSourceID;
    ELSE
        INSERT INTO system.Datasource (DataSourceID, DataSourceName, SourceType, ConnectionValuesJSON)
        VALUES (@DataSourceID, @DataSourceName, @SourceType, @ConnectionValuesJSON);
    RETURN 200;
END
