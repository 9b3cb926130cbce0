using FluentValidation;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails;

namespace RENLAREL.Validators.Integration.StepDetails
{
    public class PlanningObjectImportStepValidator : AbstractValidator<PipelineStep>
    {
        public PlanningObjectImportStepValidator(ValidationPayload payload)
        {
            RuleFor(step => step.StepDetails as PlanningObjectImportStepDetails).SetValidator(new PlanningObjectImportStepDetailsValidator(payload));
        }
    }
}
