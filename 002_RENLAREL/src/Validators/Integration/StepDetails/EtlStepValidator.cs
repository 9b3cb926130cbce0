/*
 * Validates a generic ETL pipeline step. The details rules are declared first, so their errors
 * come before the module and company errors. The details validator rejects a Pentaho step when the
 * payload enables database-managed connectors, and it requires a connector and a data source that
 * exists in the payload.
 */
using FluentValidation;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails;
using RENLAREL.Models.Integration.StepDetails.Etl;
using System.Linq;

namespace RENLAREL.Validators.Integration.StepDetails;

public class EtlStepValidator : AbstractValidator<PipelineStep>
{
    public EtlStepValidator(ValidationPayload payload)
    {
        // If StepDetails is not an EtlStepDetails, the cast gives null and these details rules are
        // skipped.
        RuleFor(step => step.StepDetails as EtlStepDetails)
            .SetValidator(new EtlStepDetailsValidator(payload));

        RuleFor(step => step.ModuleID)
            .NotEmpty()
            .WithName("Module");

        RuleFor(step => step.StepCompanyIDs)
            .NotEmpty()
            .WithName("Companies list");
    }
}

public class EtlStepDetailsValidator : AbstractValidator<EtlStepDetails>
{
    public EtlStepDetailsValidator(ValidationPayload payload)
    {
        // Fails only when both conditions hold. For example, StepTypeCode "EtlPentaho" with
        // UseConnectorsFromDatabase true gives this message, while the same step with it false
        // passes. The code comparison is exact and case-sensitive.
        RuleFor(details => details)
           .Must(details => !payload.UseConnectorsFromDatabase)
           .When(details => details.StepTypeCode == "EtlPentaho")
           .WithMessage("The Pentaho Connector step doesn’t work with the experimental connector management. " +
           "It will only work if the belonging Pentaho files were downloaded via the old connector management.\n");

        RuleFor(details => details.DataSourceID)
            .NotEmpty()
            .WithName("Data source");

        RuleFor(details => details.Connector)
            .NotNull();

        // The When guard keeps a blank ID from also being reported as nonexistent.
        RuleFor(details => details.DataSourceID)
            .Must(dataSourceId => payload.DataSourceIds.Contains(dataSourceId))
            .WithName("Data source")
            .WithMessage("'{PropertyName}' does not exist")
            .When(details => !string.IsNullOrEmpty(details.DataSourceID));
    }
}
