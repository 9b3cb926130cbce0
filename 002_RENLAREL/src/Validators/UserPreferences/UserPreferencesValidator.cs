/*
 * Validates user preferences by handing the integration and planning sections to their own
 * validators. Each section's bounds are checked there, and errors are reported under that
 * section's property path.
 */
using FluentValidation;
using RENLAREL.Models.DatabaseSettings;

namespace RENLAREL.Validators.UserPreferences
{
    public class UserPreferencesValidator : AbstractValidator<RENLAREL.Models.DatabaseSettings.UserPreferences>
    {
        public UserPreferencesValidator()
        {
            RuleFor(preferences => preferences.IntegrationPreferences).SetValidator(new IntegrationPreferencesValidator());
            RuleFor(preferences => preferences.PlanningPreferences).SetValidator(new PlanningPreferencesValidator());
        }
    }
}
