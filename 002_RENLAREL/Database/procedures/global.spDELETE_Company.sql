-- delete a company of a data source
CREATE PROCEDURE global.spDELETE_Company
    @DataSourceID NVARCHAR(50),
    @CompanyID NVARCHAR(50)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM global.Company WHERE DataSourceID = @DataSourceID AND CompanyID = @CompanyID)
        RETURN 404;
    DELETE FROM global.Company WHERE DataSourceID = @DataSourceID AND CompanyID = @CompanyID;
    RETURN 200;
END
