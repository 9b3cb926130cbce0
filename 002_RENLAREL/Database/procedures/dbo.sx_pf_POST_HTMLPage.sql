-- insert or replace an HTML page of the cluster
CREATE PROCEDURE sx_pf_POST_HTMLPage
    @MA_ProfileName NVARCHAR(255) = NULL,
    @MA_CostCenter NVARCHAR(255) = NULL,
    @Resource NVARCHAR(255) = NULL,
    @MG_Name NVARCHAR(255),
    @MG_CategoryName NVARCHAR(255) = NULL,
    @HTMLContents NVARCHAR(MAX) = NULL,
    @Username NVARCHAR(256) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF COALESCE(@MG_Name, '') = ''
        RETURN 400;
    DELETE FROM planning.HTMLPage WHERE MG_Name = @MG_Name;
    INSERT INTO planning.HTMLPage (MG_Name, MG_CategoryName, MA_ProfileName, MA_CostCenter, Resource, HTMLContents, Modified, ModifiedBy)
    VALUES (@MG_Name, @MG_CategoryName, @MA_ProfileName, @MA_CostCenter, @Resource, @HTMLContents, GETUTCDATE(), @Username);
    RETURN 200;
END
