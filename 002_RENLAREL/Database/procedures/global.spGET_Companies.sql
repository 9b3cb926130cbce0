-- the companies of all data sources or of one ('' = all), or the one @CompanyID names; CompanyKey = 'DataSourceID|CompanyID'
CREATE PROCEDURE global.spGET_Companies
    @DataSourceID NVARCHAR(50) = '',
    @CompanyID NVARCHAR(50) = ''
AS
BEGIN
    SET NOCOUNT ON;
    SELECT CompanyID, CompanyName, Description, DataSourceID, ChartsOfAccountsID, Currency,
        CAST(DataSourceID + '|' + CompanyID AS NVARCHAR(101)) AS CompanyKey,
        FinancialYearBegin, AccountLength, MappingPriority, CustomValuesJSON, CustomValuesJSONUser, OwnerCODE, CompanyIDResult
    FROM global.Company
    WHERE (COALESCE(@DataSourceID, '') = '' OR DataSourceID = @DataSourceID)
        AND (COALESCE(@CompanyID, '') = '' OR CompanyID = @CompanyID)
    ORDER BY DataSourceID, COALESCE(MappingPriority, 0), CompanyID;
    RETURN 200;
END
