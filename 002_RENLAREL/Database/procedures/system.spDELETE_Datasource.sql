-- delete a data source with its companies
CREATE PROCEDURE system.spDELETE_Datasource
    @DataSourceID NVARCHAR(50)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM system.Datasource WHERE DataSourceID = @DataSourceID)
        RETURN 404;
    DELETE FROM global.Company WHERE DataSourceID = @DataSourceID;
    DELETE FROM system.Datasource WHERE DataSourceID = @DataSourceID;
    RETURN 200;
END
