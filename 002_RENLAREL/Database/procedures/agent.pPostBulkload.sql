-- after a bulk load: transfer the loaded data of each module in @Modules (';'-separated) for @CompanyKeys
-- ('DataSourceID|CompanyID;...') by the module's own agent.pPostBulkload_<ModuleID> where the module has one; each transfer is logged
CREATE PROCEDURE agent.pPostBulkload
    @Modules NVARCHAR(MAX) = NULL,
    @CompanyKeys NVARCHAR(MAX) = NULL,
    @Username NVARCHAR(256) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @Rest NVARCHAR(MAX) = COALESCE(@Modules, '') + ';';
    DECLARE @ModuleID NVARCHAR(100);
    DECLARE @Procedure NVARCHAR(300);
    DECLARE @At INT = CHARINDEX(';', @Rest);
    WHILE @At > 0
    BEGIN
        SET @ModuleID = LTRIM(RTRIM(SUBSTRING(@Rest, 1, @At - 1)));
        SET @Rest = SUBSTRING(@Rest, @At + 1, LEN(@Rest));
        SET @At = CHARINDEX(';', @Rest);
        IF @ModuleID <> ''
        BEGIN
            SET @Procedure = 'agent.pPostBulkload_' + @ModuleID;
            IF OBJECT_ID(@Procedure) IS NOT NULL
                EXEC (N'EXEC ' + @Procedure + N' @CompanyKeys = N''' + REPLACE(COALESCE(@CompanyKeys, ''), '''', '''''') + N'''');
            INSERT INTO agent.PostBulkloadLog (ModuleID, CompanyKeys, LoadTime, LoadedBy)
            VALUES (@ModuleID, @CompanyKeys, GETUTCDATE(), @Username);
            RAISERROR('Master data of module %s transferred', 2, 1, @ModuleID);
        END
    END
    RETURN 200;
END
