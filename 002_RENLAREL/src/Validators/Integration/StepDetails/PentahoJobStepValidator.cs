/*
 * Applies the Pentaho job details rules to a pipeline step. When StepDetails is another type, the
 * cast yields null and no child rules run.
 */
using System.Linq.Expressions;
using FluentValidation;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails;
namespace RENLAREL.Validators.Integration.StepDetails;

public class PentahoJobStepValidator : AbstractValidator<PipelineStep> {
  public PentahoJobStepValidator(ValidationPayload payload) {
    this.RuleFor<PentahoJobStepDetails>(step => step.StepDetails as PentahoJobStepDetails).SetValidator(new PentahoJobStepDetailsValidator(payload));
  }
}
