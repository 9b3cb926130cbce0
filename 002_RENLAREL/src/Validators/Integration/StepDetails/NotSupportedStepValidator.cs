/*
 * Fails every pipeline step it is applied to with the single message "Step is no longer
 * supported", whatever its details hold.
 */
using System.Linq.Expressions;
using FluentValidation;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails;
namespace RENLAREL.Validators.Integration.StepDetails;

public class NotSupportedStepValidator : AbstractValidator<PipelineStep> {
  public NotSupportedStepValidator(ValidationPayload payload) {
    this.RuleFor<IStepDetails>(x => x.StepDetails).Custom((item, context) => context.AddFailure("Step is no longer supported"));
  }
}
