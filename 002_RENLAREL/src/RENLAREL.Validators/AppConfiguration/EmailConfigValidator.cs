/*
 * Rejects an email configuration unless every SMTP setting, the encryption value and the sender
 * address are non-empty and both numeric limits are positive.
 */
using FluentValidation;
using RENLAREL.Models.AppConfiguration;

namespace RENLAREL.Validators.AppConfiguration;

public class EmailConfigValidator : AbstractValidator<EmailConfig>
{
    public EmailConfigValidator()
    {
        RuleFor(email => email.SmtpHost).NotNull().NotEmpty();
        RuleFor(email => email.SmtpPort).NotNull().GreaterThan(0);
        RuleFor(email => email.SmtpUser).NotNull().NotEmpty();
        RuleFor(email => email.SmtpPassword).NotNull().NotEmpty();
        RuleFor(email => email.Encryption).NotNull().NotEmpty();
        RuleFor(email => email.EmailSenderAddress).NotNull().NotEmpty();
        // A value of 0 passes NotNull but fails GreaterThan(0).
        RuleFor(email => email.MaxSendEmailsPerBatch).NotNull().GreaterThan(0);
    }
}
