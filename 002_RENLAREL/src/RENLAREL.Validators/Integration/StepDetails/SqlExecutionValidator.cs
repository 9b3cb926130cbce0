/*
 * Validates SQL execution steps: the step validator casts StepDetails to SQL execution details and
 * applies the details validator, whose only rule is that SqlCommand is non-empty.
 */
using FluentValidation;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails;

namespace RENLAREL.Validators.Integration.StepDetails;

public class SqlExecutionStepValidator : AbstractValidator<PipelineStep>
{
    public SqlExecutionStepValidator()
    {
        RuleFor(step => step.StepDetails as SqlExecutionStepDetails)
            .SetValidator(new SqlExecutionStepDetailsValidator());
    }
}

public class SqlExecutionStepDetailsValidator : AbstractValidator<SqlExecutionStepDetails>
{
    public SqlExecutionStepDetailsValidator()
    {
        RuleFor(details => details.SqlCommand).NotEmpty();
    }
}
