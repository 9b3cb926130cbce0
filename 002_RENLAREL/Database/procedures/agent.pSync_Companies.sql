-- data providing (sync agent) of the Companies module, run by the Agent step: provides each company of @CompanyKeys
-- ('DataSourceID|CompanyID;...') from global.Company in agent.CompanySync, after emptying it on a full rebuild;
-- each company provided is reported, an unknown one ends the run with an error
CREATE PROCEDURE agent.pSync_Companies
    @CompanyKeys NVARCHAR(MAX) = NULL,
    @FullRebuild BIT = 0,
    @Username NVARCHAR(256) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF @FullRebuild = 1
        DELETE FROM agent.CompanySync;
    DECLARE @Rest NVARCHAR(MAX) = COALESCE(@CompanyKeys, '') + ';';
    DECLARE @CompanyKey NVARCHAR(101);
    DECLARE @CompanyName NVARCHAR(255);
    DECLARE @At INT = CHARINDEX(';', @Rest);
    WHILE @At > 0
    BEGIN
        SET @CompanyKey = LTRIM(RTRIM(SUBSTRING(@Rest, 1, @At - 1)));
        SET @Rest = SUBSTRING(@Rest, @At + 1, LEN(@Rest));
        SET @At = CHARINDEX(';', @Rest);
        IF @CompanyKey <> ''
        BEGIN
            SET @CompanyName = NULL;
            SELECT @CompanyName = COALESCE(CompanyName, CompanyID) FROM global.Company WHERE DataSourceID + '|' + CompanyID = @CompanyKey;
            IF @CompanyName IS NULL
                RAISERROR('Company %s does not exist', 16, 1, @CompanyKey);
            DELETE FROM agent.CompanySync WHERE CompanyKey = @CompanyKey;
            INSERT INTO agent.CompanySync (CompanyKey, CompanyName, ProvidedAt, ProvidedBy)
            VALUES (@CompanyKey, @CompanyName, GETUTCDATE(), @Username);
            RAISERROR('Company %s (%s) provided', 2, 1, @CompanyKey, @CompanyName);
        END
    END
    RETURN 200;
END
