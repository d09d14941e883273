/*
 * Registers the configuration itself and binds three options types. Server settings come from the
 * configuration root and are checked by data annotations and their own Validate method when the
 * host starts. License and heartbeat settings come from their named sections and are not
 * validated.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Norlalor.LabelPrinterDesktop.Infrastructure.Configuration;

public static class OptionsServiceCollectionExtensions
{
    public static IServiceCollection RegisterOptions(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton(configuration);
        
        // Binding the root means a top-level Servers array fills ServersOptions.Servers.
        services.AddOptions<ServersOptions>()
            .Bind(configuration)
            .ValidateDataAnnotations()
            .ValidateOnStart();
        
        services.AddOptions<LicenseConfig>().Bind(configuration.GetSection(nameof(AppOptions.License)));
        services.AddOptions<HeartbeatOptions>().Bind(configuration.GetSection("Heartbeat"));
        
        return services;
    }
}
