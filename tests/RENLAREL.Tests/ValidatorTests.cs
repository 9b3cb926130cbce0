using RENLAREL.Models.DatabaseSettings;
using RENLAREL.Models.Integration.Companies;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails;
using RENLAREL.Validators;
using RENLAREL.Validators.Integration;
using RENLAREL.Validators.Integration.Companies;
using RENLAREL.Validators.UserPreferences;
using Xunit;

namespace RENLAREL.Tests;

/// <summary>
/// The validators that guard what users save: companies, database preferences and pipeline steps.
/// </summary>
public class ValidatorTests
{
    [Fact]
    public void CompanyFinancialYearBeginMustBeAMonth()
    {
        var validator = new CompanyValidator();

        Assert.True(validator.Validate(new Company { FinancialYearBegin = 12 }).IsValid);
        Assert.False(validator.Validate(new Company { FinancialYearBegin = 13 }).IsValid);
    }

    [Fact]
    public void PreferencesAreRefusedWhenANestedIntegrationLimitIsPassed()
    {
        var preferences = new UserPreferences();
        preferences.IntegrationPreferences.IntegrationTimeoutPeriodMin = 7 * 24 * 60 + 1;

        var result = new UserPreferencesValidator().Validate(preferences);

        Assert.Contains(result.Errors, error => error.PropertyName.EndsWith(nameof(IntegrationPreferences.IntegrationTimeoutPeriodMin)));
    }

    [Fact]
    public void StepOfAnUnknownTypeIsRefusedAsNoLongerSupported()
    {
        var step = new PipelineStep { StepDetails = new NotSupportedStepDetails { StepTypeCode = "Retired" } };

        var validator = StepValidatorResolver.ResolveStepValidator(step.StepDetails, new ValidationPayload());
        var result = validator.Validate(new FluentValidation.ValidationContext<PipelineStep>(step));

        Assert.Equal("Step is no longer supported", Assert.Single(result.Errors).ErrorMessage);
    }
}
