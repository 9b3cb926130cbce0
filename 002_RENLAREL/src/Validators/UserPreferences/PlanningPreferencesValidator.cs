/*
 * Bounds the planning product file size and the command timeout between zero and their constant
 * limits. Both ends are inclusive, so a value equal to its limit passes.
 */
using FluentValidation;
using RENLAREL.Models.DatabaseSettings;

namespace RENLAREL.Validators.UserPreferences
{
    public class PlanningPreferencesValidator : AbstractValidator<PlanningPreferences>
    {
        public PlanningPreferencesValidator()
        {
            RuleFor(preferences => preferences.ProductFileSizeLimit)
                .GreaterThanOrEqualTo(0)
                .LessThanOrEqualTo(Constants.Planning.MaxProductFileSizeLimitInMB); // 1Gb
            RuleFor(preferences => preferences.CommandTimeoutPeriodMin)
                .GreaterThanOrEqualTo(0)
                .LessThanOrEqualTo(Constants.ClusterConnector.MaxCommandTimeoutInMin); // 10 hours in minutes
        }
    }
}
