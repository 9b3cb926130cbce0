/*
 * Runs the Powerload details rule on a pipeline step's details. The as-cast yields null for other
 * detail types, so those steps get no Powerload failures.
 */
using System.Linq.Expressions;
using FluentValidation;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails;
namespace RENLAREL.Validators.Integration.StepDetails;

public class PowerloadStepValidator : AbstractValidator<PipelineStep> {
  public PowerloadStepValidator(ValidationPayload payload) {
    this.RuleFor<PowerloadStepDetails>(step => step.StepDetails as PowerloadStepDetails).SetValidator(new PowerloadStepDetailsValidator(payload));
  }
}
