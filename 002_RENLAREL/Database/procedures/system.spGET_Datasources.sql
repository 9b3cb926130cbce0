-- all data sources, or the one @DataSourceID names ('' = all)
CREATE PROCEDURE system.spGET_Datasources
    @DataSourceID NVARCHAR(50) = ''
AS
BEGIN
    SET NOCOUNT ON;
    SELECT DataSourceID, DataSourceName, SourceType, ConnectionValuesJSON
    FROM system.Datasource
    WHERE COALESCE(@DataSourceID, '') = '' OR DataSourceID = @DataSourceID
    ORDER BY DataSourceID;
    RETURN 200;
END
