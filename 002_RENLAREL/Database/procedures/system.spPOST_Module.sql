-- insert or update a module
CREATE PROCEDURE system.spPOST_Module
    @ModuleID NVARCHAR(100),
    @ModuleType NVARCHAR(50) = NULL,
    @Description NVARCHAR(MAX) = NULL,
    @Version INT = NULL,
    @AdminRequired BIT = NULL,
    @DescriptionURL NVARCHAR(1000) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF COALESCE(@ModuleID, '') = ''
        RETURN 400;
    IF EXISTS (SELECT 1 FROM system.Module WHERE ModuleID = @ModuleID)
        UPDATE system.Module SET ModuleType = COALESCE(@ModuleType, ModuleType), Description = COALESCE(@Description, Description),
            Version = COALESCE(@Version, Version), AdminRequired = COALESCE(@AdminRequired, AdminRequired),
            DescriptionURL = COALESCE(@DescriptionURL, DescriptionURL)
        WHERE ModuleID = @ModuleID;
    ELSE
        INSERT INTO system.Module (ModuleID, ModuleType, Description, DescriptionURL, Version, AdminRequired)
        VALUES (@ModuleID, @ModuleType, @Description, @DescriptionURL, COALESCE(@Version, 1), COALESCE(@AdminRequired, 0));
    RETURN 200;
END
