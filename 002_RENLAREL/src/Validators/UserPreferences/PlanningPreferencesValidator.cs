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
                .LessThanOrEqualTo(1024); // 1Gb
            RuleFor(preferences => preferences.CommandTimeoutPeriodMin)
                .GreaterThanOrEqualTo(0)
                .LessThanOrEqualTo(60 * 10); // 10 hours in minutes
        }
    }
}
