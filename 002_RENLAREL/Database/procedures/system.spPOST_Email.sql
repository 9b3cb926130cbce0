-- insert or update an email; '*' (or no id) makes a new one; @OutputID = its id; dates come as 'yyyy-MM-ddTHH:mm:ss.fffZ' (UTC)
CREATE PROCEDURE system.spPOST_Email
    @EmailID NVARCHAR(50) = '*',
    @EmailSubject NVARCHAR(1000) = NULL,
    @EmailRecipients NVARCHAR(MAX) = NULL,
    @EmailText NVARCHAR(MAX) = NULL,
    @EmailAttachments NVARCHAR(MAX) = NULL,
    @EmailStatusCODE NVARCHAR(20) = 'Pending',
    @SourceTypeCODE NVARCHAR(50) = NULL,
    @SourceID NVARCHAR(50) = NULL,
    @CreationDate NVARCHAR(50) = NULL,
    @PostDate NVARCHAR(50) = NULL,
    @OutputID NVARCHAR(50) = NULL OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    SET @CreationDate = REPLACE(REPLACE(@CreationDate, 'T', ' '), 'Z', '');
    SET @PostDate = REPLACE(REPLACE(@PostDate, 'T', ' '), 'Z', '');
    IF COALESCE(@EmailID, '') IN ('', '*')
        SELECT @EmailID = CAST(COALESCE(MAX(CAST(EmailID AS INT)), 0) + 1 AS NVARCHAR(50)) FROM system.Email;
    IF EXISTS (SELECT 1 FROM system.Email WHERE EmailID = @EmailID)
        UPDATE system.Email SET EmailSubject = @EmailSubject, EmailRecipients = @EmailRecipients, EmailText = @EmailText,
            EmailAttachments = @EmailAttachments, EmailStatusCODE = COALESCE(@EmailStatusCODE, EmailStatusCODE),
            SourceTypeCODE = @SourceTypeCODE, SourceID = @SourceID,
            CreationDate = COALESCE(@CreationDate, CreationDate), PostDate = COALESCE(@PostDate, PostDate)
        WHERE EmailID = @EmailID;
    ELSE
        INSERT INTO system.Email (EmailID, EmailSubject, EmailText, EmailRecipients, EmailAttachments, EmailStatusCODE, SourceTypeCODE, SourceID, CreationDate, PostDate)
        VALUES (@EmailID, @EmailSubject, @EmailText, @EmailRecipients, @EmailAttachments, COALESCE(@EmailStatusCODE, 'Pending'), @SourceTypeCODE, @SourceID,
            COALESCE(@CreationDate, GETUTCDATE()), @PostDate);
    SET @OutputID = @EmailID;
    RETURN 200;
END
