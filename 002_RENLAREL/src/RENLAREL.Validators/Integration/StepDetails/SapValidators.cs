/*
 * Validates SAP pipeline steps: the step validator casts StepDetails to SAP details and passes
 * them on. The data source must be among the payload's IDs, and the chunk size, tables and
 * extraction fields must be set.
 */
using FluentValidation;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails;

namespace RENLAREL.Validators.Integration.StepDetails;

public class SapStepValidator : AbstractValidator<PipelineStep>
{
    public SapStepValidator(ValidationPayload payload)
    {
        RuleFor(step => step.StepDetails as SapStepDetails)
            .SetValidator(new SapStepDetailsValidator(payload));
    }
}

public class SapStepDetailsValidator : AbstractValidator<SapStepDetails>
{
    public SapStepDetailsValidator(ValidationPayload payload)
    {
        RuleFor(details => details.DataSourceID)
            .NotEmpty()
            .WithName("Data source");

        // The existence check runs only when an ID is present, so a missing ID reports just the
        // NotEmpty error.
        RuleFor(details => details.DataSourceID)
            .Must(dataSourceId => payload.DataSourceIds.Contains(dataSourceId))
            .WithName("Data source")
            .WithMessage("'{PropertyName}' does not exist")
            .When(details => !string.IsNullOrEmpty(details.DataSourceID));

        RuleFor(details => details.ChunkSize)
            .Cascade(CascadeMode.Stop)
            .NotEmpty()
            .GreaterThan(0);

        RuleFor(details => details.SourceTable).NotEmpty();
        RuleFor(details => details.TargetTable).NotEmpty();

        RuleFor(details => details.SapExtractionTable)
            .NotEmpty()
            .WithName("Extraction Fields");

        // The When guard keeps the Fields lookup from running on a null table, which has already
        // failed the rule above.
        RuleFor(details => details.SapExtractionTable.Fields)
            .NotEmpty()
            .WithName("Extraction Fields")
            .When(details => details.SapExtractionTable != null);
    }
}
