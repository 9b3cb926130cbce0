/*
 * Validates an email pipeline step by casting its details and requiring a non-empty recipient,
 * subject and text. Steps whose details are another type skip these checks, because the cast
 * yields null and the child validator is not run.
 */
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails.EmailStepDetails;
using FluentValidation;

namespace RENLAREL.Validators.Integration.StepDetails
{
    public class EmailStepValidator : AbstractValidator<PipelineStep>
    {
        public EmailStepValidator(ValidationPayload payload)
        {
            RuleFor(step => step.StepDetails as EmailStepDetails).SetValidator(new EmailStepDetailsValidator(payload));
        }
    }

    public class EmailStepDetailsValidator : AbstractValidator<EmailStepDetails>
    {
        public EmailStepDetailsValidator(ValidationPayload payload)
        {
            RuleFor(details => details.To)
                .NotEmpty();

            RuleFor(details => details.Subject)
                .NotEmpty();

            RuleFor(details => details.Text)
                .NotEmpty();
        }
    }
}
