using FluentValidation;
using RENLAREL.Models.Integration.StepDetails;

namespace RENLAREL.Validators.Integration.StepDetails
{
    public class PlanningObjectImportStepDetailsValidator : AbstractValidator<PlanningObjectImportStepDetails>
    {
        public PlanningObjectImportStepDetailsValidator(ValidationPayload payload)
        {
            RuleFor(details => details.FilePath).NotEmpty();
            RuleFor(details => details.Factory).NotEmpty();
        }
    }
}
