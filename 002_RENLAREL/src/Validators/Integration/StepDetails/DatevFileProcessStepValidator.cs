/*
 * Validates a DATEV file-process pipeline step in two layers. The step validator checks the module
 * and company list on the step itself, then passes its details to the details validator. That
 * validator checks the details against the data source IDs held in the shared ValidationPayload.
 */
using FluentValidation;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails;
using System.Linq;

namespace RENLAREL.Validators.Integration.StepDetails;

public class DatevFileProcessStepValidator : AbstractValidator<PipelineStep>
{
    public DatevFileProcessStepValidator(ValidationPayload payload)
    {
        RuleFor(step => step.ModuleID)
            .NotEmpty()
            .WithName("Module");

        RuleFor(step => step.StepCompanyIDs)
            .NotEmpty()
            .WithName("Companies list");

        // When StepDetails is not a DatevFileProcessStepDetails, the as-cast yields null and
        // FluentValidation skips the child validator, so only the step-level rules report.
        RuleFor(step => (step.StepDetails as DatevFileProcessStepDetails))
            .SetValidator(new DatevFileProcessStepDetailsValidator(payload));
    }
}

public class DatevFileProcessStepDetailsValidator : AbstractValidator<DatevFileProcessStepDetails>
{
    public DatevFileProcessStepDetailsValidator(ValidationPayload payload)
    {
        RuleFor(details => details.DataSourceID)
            .NotEmpty()
            .WithName("Data source");

        // Guarded by When, so an empty ID gets only the NotEmpty error above and not also "does
        // not exist".
        RuleFor(details => details.DataSourceID)
            .Must(dataSourceId => payload.DataSourceIds.Contains(dataSourceId))
            .WithName("Data source")
            .WithMessage("'{PropertyName}' does not exist")
            .When(details => !string.IsNullOrEmpty(details.DataSourceID));

        RuleFor(details => details.Connector)
            .NotNull();

        RuleFor(details => details.StartDate)
            .NotEmpty();
    }
}
