/*
 * Validates agent pipeline steps. The step-level validator casts the step's details to agent
 * details and hands them to the details validator, which requires a module ID and at least one
 * company key.
 */
using FluentValidation;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails;

namespace RENLAREL.Validators.Integration.StepDetails
{
    public class AgentStepValidator : AbstractValidator<PipelineStep>
    {
        public AgentStepValidator(ValidationPayload payload)
        {
            // The as cast yields null when the details are of any other type.
            RuleFor(step => step.StepDetails as AgentStepDetails)
                .SetValidator(new AgentStepDetailsValidator(payload));
        }
    }

    public class AgentStepDetailsValidator : AbstractValidator<AgentStepDetails>
    {
        public AgentStepDetailsValidator(ValidationPayload payload)
        {
            RuleFor(step => step.ModuleID)
                .NotEmpty()
                .WithName("Module");

            RuleFor(details => details.CompanyKeys)
                .NotEmpty()
                .WithName("Companies list");
        }
    }
}
