/*
 * Validates a procedure pipeline step by checking only its details, which must name a procedure.
 */
using FluentValidation;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails;

namespace RENLAREL.Validators.Integration.StepDetails;

public class ProcedureStepValidator : AbstractValidator<PipelineStep>
{
    public ProcedureStepValidator(ValidationPayload payload)
    {
        // The module and company list are not checked here, and details of another type cast to
        // null, so no rule runs.
        RuleFor(step => step.StepDetails as ProcedureStepDetails)
            .SetValidator(new ProcedureStepDetailsValidator(payload));
    }
}

public class ProcedureStepDetailsValidator : AbstractValidator<ProcedureStepDetails>
{
    public ProcedureStepDetailsValidator(ValidationPayload payload)
    {
        // Rejects a null or empty name.
        RuleFor(details => details.ProcedureName)
            .NotEmpty();
    }
}
