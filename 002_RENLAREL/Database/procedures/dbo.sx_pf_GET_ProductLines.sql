-- the product lines of a factory (all when @FactoryID is empty) that the user (@Username) may see, each with the user's
-- right on it: 'Write' for a database administrator or cluster writer, else the better of the user's rights on the
-- product line and on its factory
CREATE PROCEDURE sx_pf_GET_ProductLines
    @FactoryID NVARCHAR(255) = '',
    @Username NVARCHAR(256) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @WriteAll INT = (SELECT COUNT(*) FROM system.[User] WHERE UserName = @Username AND (IsDatabaseAdmin = 1 OR IsClusterWriter = 1));
    SELECT FactoryID, ProductLineID, NameShort, NameLong, CommentUser, CommentDev, ResponsiblePerson, ImageName, DefaultTemplate, LayoutJSON, CAST([Right] AS NVARCHAR(10)) AS [Right],
        GlobalAttributeSource1, GlobalAttributeSource2, GlobalAttributeSource3, GlobalAttributeSource4, GlobalAttributeSource5, GlobalAttributeSource6, GlobalAttributeSource7, GlobalAttributeSource8, GlobalAttributeSource9, GlobalAttributeSource10, GlobalAttributeSource11, GlobalAttributeSource12, GlobalAttributeSource13, GlobalAttributeSource14, GlobalAttributeSource15, GlobalAttributeSource16, GlobalAttributeSource17, GlobalAttributeSource18, GlobalAttributeSource19, GlobalAttributeSource20, GlobalAttributeSource21, GlobalAttributeSource22, GlobalAttributeSource23, GlobalAttributeSource24, GlobalAttributeSource25,
        GlobalAttributeAlias1, GlobalAttributeAlias2, GlobalAttributeAlias3, GlobalAttributeAlias4, GlobalAttributeAlias5, GlobalAttributeAlias6, GlobalAttributeAlias7, GlobalAttributeAlias8, GlobalAttributeAlias9, GlobalAttributeAlias10, GlobalAttributeAlias11, GlobalAttributeAlias12, GlobalAttributeAlias13, GlobalAttributeAlias14, GlobalAttributeAlias15, GlobalAttributeAlias16, GlobalAttributeAlias17, GlobalAttributeAlias18, GlobalAttributeAlias19, GlobalAttributeAlias20, GlobalAttributeAlias21, GlobalAttributeAlias22, GlobalAttributeAlias23, GlobalAttributeAlias24, GlobalAttributeAlias25
    FROM (SELECT l.*, CASE WHEN @WriteAll > 0 THEN 'Write' ELSE (SELECT MAX(r.[Right]) FROM system.UserRight r
        WHERE r.UserName = @Username AND r.FactoryID = l.FactoryID AND r.ProductLineID IN ('', l.ProductLineID)) END AS [Right]
        FROM planning.ProductLine l WHERE COALESCE(@FactoryID, '') = '' OR FactoryID = @FactoryID) l
    WHERE [Right] IS NOT NULL
    ORDER BY FactoryID, ProductLineID;
    RETURN 200;
END
