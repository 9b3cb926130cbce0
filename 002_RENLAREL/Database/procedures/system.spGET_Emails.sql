-- all emails, or the one @EmailID names ('' = all)
CREATE PROCEDURE system.spGET_Emails
    @EmailID NVARCHAR(50) = ''
AS
BEGIN
    SET NOCOUNT ON;
    SELECT EmailID, EmailSubject, EmailText, EmailRecipients, EmailAttachments, EmailStatusCODE, SourceTypeCODE, SourceID, CreationDate, PostDate
    FROM system.Email
    WHERE COALESCE(@EmailID, '') = '' OR EmailID = @EmailID
    ORDER BY CreationDate, EmailID;
    RETURN 200;
END
