-- insert or update a company of a data source
CREATE PROCEDURE global.spPOST_Company
    @DataSourceID NVARCHAR(50),
    @CompanyID NVARCHAR(50),
    @CompanyName NVARCHAR(255) = NULL,
    @Description NVARCHAR(MAX) = NULL,
    @FinancialYearBegin INT = NULL,
    @ChartsOfAccountsID NVARCHAR(50) = NULL,
    @AccountLength INT = NULL,
    @Currency NVARCHAR(10) = NULL,
    @CustomValuesJSON NVARCHAR(MAX) = NULL,
    @CustomValuesJSONUser NVARCHAR(MAX) = NULL,
    @OwnerCODE NVARCHAR(50) = NULL,
    @CompanyIDResult NVARCHAR(50) = NULL,
    @MappingPriority INT = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF COALESCE(@CompanyID, '') = '' OR @DataSourceID IS NULL
        RETURN 400;
    IF EXISTS (SELECT 1 FROM global.Company WHERE DataSourceID = @DataSourceID AND CompanyID = @CompanyID)
        UPDATE global.Company SET CompanyName = @CompanyName, Description = @Description, FinancialYearBegin = @FinancialYearBegin,
            ChartsOfAccountsID = @ChartsOfAccountsID, AccountLength = @AccountLength, Currency = @Currency,
            CustomValuesJSON = @CustomValuesJSON, CustomValuesJSONUser = @CustomValuesJSONUser, OwnerCODE = @OwnerCODE,
            CompanyIDResult = @CompanyIDResult, MappingPriority = @MappingPriority
        WHERE DataSourceID = @DataSourceID AND CompanyID = @CompanyID;
    ELSE
        INSERT INTO global.Company (DataSourceID, CompanyID, CompanyName, Description, FinancialYearBegin, ChartsOfAccountsID, AccountLength,
            Currency, CustomValuesJSON, CustomValuesJSONUser, OwnerCODE, CompanyIDResult, MappingPriority)
        VALUES (@DataSourceID, @CompanyID, @CompanyName, @Description, @FinancialYearBegin, @ChartsOfAccountsID, @AccountLength,
            @Currency, @CustomValuesJSON, @CustomValuesJSONUser, @OwnerCODE, @CompanyIDResult, @MappingPriority);
    RETURN 200;
END
