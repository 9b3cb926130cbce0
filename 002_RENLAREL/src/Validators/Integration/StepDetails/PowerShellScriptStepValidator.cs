/*
 * Validates a pipeline step's details with the PowerShell script rules. A step whose details are
 * not PowerShellScriptStepDetails casts to null and is skipped.
 */
using System.Linq.Expressions;
using FluentValidation;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails;
namespace RENLAREL.Validators.Integration.StepDetails;

public class PowerShellScriptStepValidator : AbstractValidator<PipelineStep> {
  public PowerShellScriptStepValidator(ValidationPayload payload) {
    this.RuleFor<PowerShellScriptStepDetails>(step => step.StepDetails as PowerShellScriptStepDetails).SetValidator(new PowerShellScriptStepDetailsValidator(payload));
  }
}
