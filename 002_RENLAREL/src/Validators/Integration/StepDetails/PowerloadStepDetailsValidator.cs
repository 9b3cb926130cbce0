/*
 * Checks Powerload step details; the only rule is that Cluster must be non-empty.
 */
using System.Linq.Expressions;
using FluentValidation;
using RENLAREL.Models.Integration.StepDetails;
namespace RENLAREL.Validators.Integration.StepDetails;

public class PowerloadStepDetailsValidator : AbstractValidator<PowerloadStepDetails>
{
    public PowerloadStepDetailsValidator(ValidationPayload payload) => this.RuleFor<string>(details => details.Cluster).NotEmpty<PowerloadStepDetails, string>();
}
