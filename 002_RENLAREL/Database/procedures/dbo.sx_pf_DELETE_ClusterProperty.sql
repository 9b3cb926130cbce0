-- delete a property of the cluster
CREATE PROCEDURE sx_pf_DELETE_ClusterProperty
    @ClusterProperty_LinkID NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM planning.Property WHERE FactoryID = '' AND ProductLineID = '' AND ProductID = '' AND PropertyID = @ClusterProperty_LinkID)
        RETURN 404;
    DELETE FROM planning.Property WHERE FactoryID = '' AND ProductLineID = '' AND ProductID = '' AND PropertyID = @ClusterProperty_LinkID;
    RETURN 200;
END
