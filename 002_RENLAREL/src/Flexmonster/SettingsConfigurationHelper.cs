using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace RENLAREL.Flexmonster;

/// <summary>
/// Registers the settings of the Flexmonster pivot data.
/// </summary>
public static class SettingsConfigurationHelper
{
    public const string FlexmonsterSection = "Flexmonster";

    public static void ConfigureFlexmonsterOptions(IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<FlexmonsterOptions>(configuration.GetSection(FlexmonsterSection));
    }
}
