/*
 * Bounds three integration preference numbers. Each must be zero or more and at most its limit:
 * two limits come from connector constants and one is fixed at 1024.
 */
using FluentValidation;
using RENLAREL.Models.DatabaseSettings;

namespace RENLAREL.Validators.UserPreferences
{
    public class IntegrationPreferencesValidator : AbstractValidator<IntegrationPreferences>
    {
        public IntegrationPreferencesValidator()
        {
            RuleFor(preferences => preferences.BulkCopyBatchSize)
                .GreaterThanOrEqualTo(0)
                .LessThanOrEqualTo(Constants.ClusterConnector.MaxBulkCopyBatchSize);
            RuleFor(preferences => preferences.IntegrationTimeoutPeriodMin)
                .GreaterThanOrEqualTo(0)
                .LessThanOrEqualTo(Constants.ClusterConnector.MaxIntegrationTimeoutInMin); // a week in minutes
            // Zero passes every rule here, while 1025 fails the attachment size bound.
            RuleFor(preferences => preferences.EmailAttachmentFileSizeLimit)
                .GreaterThanOrEqualTo(0)
                .LessThanOrEqualTo(1024); // 1Gb
        }
    }
}
