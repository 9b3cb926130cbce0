-- insert or update a list (its values stay)
CREATE PROCEDURE sx_pf_POST_List
    @ListID NVARCHAR(255),
    @Description NVARCHAR(MAX) = NULL,
    @Datentyp NVARCHAR(50) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF COALESCE(@ListID, '') = ''
        RETURN 400;
    IF EXISTS (SELECT 1 FROM planning.List WHERE ListID = @ListID)
        UPDATE planning.List SET Description = @Description, Datentyp = @Datentyp WHERE ListID = @ListID;
    ELSE
        INSERT INTO planning.List (ListID, Description, Datentyp) VALUES (@ListID, @Description, @Datentyp);
    RETURN 200;
END
