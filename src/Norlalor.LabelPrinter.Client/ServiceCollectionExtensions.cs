/*
 * Registers both clients against one options instance, either without a key or under a key the
 * caller chooses, so several printer hosts can coexist in one container.
 */
using Norlalor.HttpClientResiliencePolicies;
using Microsoft.Extensions.DependencyInjection;

namespace Norlalor.LabelPrinter.Client;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddLabelPrinterClient(this IServiceCollection serviceCollection, LabelPrinterClientOptions options)
    {
        // The options object is also registered as a singleton, so it can be resolved by type
        // alongside the clients.
        serviceCollection.AddSingleton(options);
        serviceCollection.AddJsonClient<ILabelPrinterClient, LabelPrinterClient>(options.LabelPrinterHost,
            options.ResiliencePoliciesSettings);
        serviceCollection.AddJsonClient<ILabelPrinterSettingsClient, LabelPrinterSettingsClient>(options.LabelPrinterHost,
            options.ResiliencePoliciesSettings);

        return serviceCollection;
    }

    public static IServiceCollection AddKeyedLabelPrinterClient(this IServiceCollection serviceCollection,
        string key, LabelPrinterClientOptions options)
    {
        // The key names the options registration and is also passed to AddJsonClient for both
        // client registrations.
        serviceCollection.AddKeyedSingleton(key, options);
        serviceCollection.AddJsonClient<ILabelPrinterClient, LabelPrinterClient>(options.LabelPrinterHost,
            options.ResiliencePoliciesSettings, key);
        serviceCollection.AddJsonClient<ILabelPrinterSettingsClient, LabelPrinterSettingsClient>(options.LabelPrinterHost,
            options.ResiliencePoliciesSettings, key);

        // A keyed resolution builds the client from the factory's named HttpClient, so the key
        // must match the name whose configuration should apply; being transient, each resolution
        // creates a new client wrapper.
        serviceCollection.AddKeyedTransient<ILabelPrinterClient>(key, (sp, _) =>
        {
            var factory = sp.GetRequiredService<IHttpClientFactory>();
            var httpClient = factory.CreateClient(key);
            return new LabelPrinterClient(httpClient);
        });
        serviceCollection.AddKeyedTransient<ILabelPrinterSettingsClient>(key, (sp, _) =>
        {
            var factory = sp.GetRequiredService<IHttpClientFactory>();
            var httpClient = factory.CreateClient(key);
            return new LabelPrinterSettingsClient(httpClient);
        });

        return serviceCollection;
    }
}
