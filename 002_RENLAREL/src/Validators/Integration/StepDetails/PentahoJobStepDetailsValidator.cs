/*
 * Checks Pentaho job step details. The job path is required, while the data source and data target
 * IDs may be empty; when set, each must appear in the payload's DataSourceIds.
 */
using System.Linq.Expressions;
using FluentValidation;
using RENLAREL.Models.Integration.StepDetails;
namespace RENLAREL.Validators.Integration.StepDetails;

public class PentahoJobStepDetailsValidator : AbstractValidator<PentahoJobStepDetails> {
  public PentahoJobStepDetailsValidator(ValidationPayload payload) {
    this.RuleFor<string>(details => details.PentahoJobPath).NotEmpty<PentahoJobStepDetails, string>();
    this.RuleFor(details => details.DataSourceID).Must(dataSourceId => payload.DataSourceIds.Contains<string>(dataSourceId)).WithName("Data source").WithMessage("'{PropertyName}' does not exist").When(details => !string.IsNullOrEmpty(details.DataSourceID));
    // The target ID is checked against the same DataSourceIds list as the source ID.
    this.RuleFor(details => details.DataTargetID).Must(dataTargetId => payload.DataSourceIds.Contains<string>(dataTargetId)).WithName("Data target").WithMessage("'{PropertyName}' does not exist").When(details => !string.IsNullOrEmpty(details.DataTargetID));
  }
}
