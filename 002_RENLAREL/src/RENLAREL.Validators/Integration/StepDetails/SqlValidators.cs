/*
 * Validates SQL data transfer steps: the step validator casts StepDetails to transfer details and
 * passes them, with the shared payload, to the details validator. Both source and target data
 * source IDs must be set and listed in payload.DataSourceIds, and the target table and SQL must be
 * non-empty.
 */
using FluentValidation;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails;

namespace RENLAREL.Validators.Integration.StepDetails;

public class SqlDataTransferStepValidator : AbstractValidator<PipelineStep>
{
    public SqlDataTransferStepValidator(ValidationPayload payload)
    {
        RuleFor(step => step.StepDetails as SqlDataTransferStepDetails)
            .SetValidator(new SqlDataTransferStepDetailsValidator(payload));
    }
}

public class SqlDataTransferStepDetailsValidator : AbstractValidator<SqlDataTransferStepDetails>
{
    public SqlDataTransferStepDetailsValidator(ValidationPayload payload)
    {
        RuleFor(details => details.SourceDataSourceID)
            .NotEmpty()
            .WithName("Source data source");

        // Existence is checked only for a non-empty ID, so a blank source yields only the NotEmpty
        // error; the target rules follow the same pattern.
        RuleFor(details => details.SourceDataSourceID)
            .Must(dataSourceId => payload.DataSourceIds.Contains(dataSourceId))
            .WithName("Source data source")
            .WithMessage("'{PropertyName}' does not exist")
            .When(details => !string.IsNullOrEmpty(details.SourceDataSourceID));

        RuleFor(details => details.TargetDataSourceID)
            .NotEmpty()
            .WithName("Target data source");

        RuleFor(details => details.TargetDataSourceID)
            .Must(dataSourceId => payload.DataSourceIds.Contains(dataSourceId))
            .WithName("Target data source")
            .WithMessage("'{PropertyName}' does not exist")
            .When(details => !string.IsNullOrEmpty(details.TargetDataSourceID));

        RuleFor(details => details.TargetTable).NotEmpty();
        RuleFor(details => details.Sql).NotEmpty();
    }
}
