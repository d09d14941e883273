// Stand-in for the maker's Norlalor.HttpClientResiliencePolicies (package not served): registers a
// typed JSON client through Microsoft.Extensions.Http with a Polly retry policy.
using System.Net.Http.Headers;
using Microsoft.Extensions.DependencyInjection;
using Polly;
using Polly.Extensions.Http;

namespace Norlalor.HttpClientResiliencePolicies;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// The HttpClient is named by key when one is given, else by the client type; a name is
    /// configured once, so clients sharing a key share one handler pipeline.
    /// </summary>
    public static IHttpClientBuilder AddJsonClient<TClient, TImplementation>(this IServiceCollection services,
        Uri baseUri, ResiliencePoliciesSettings settings, string? key = null)
        where TClient : class
        where TImplementation : class, TClient
    {
        var name = key ?? typeof(TClient).Name;
        var builder = services.AddHttpClient<TClient, TImplementation>(name);
        if (services.Any(x => x.ServiceKey is null && x.ImplementationInstance is JsonClientName n && n.Name == name))
        {
            return builder;
        }

        services.AddSingleton(new JsonClientName(name));
        return builder
            .ConfigureHttpClient(client =>
            {
                client.BaseAddress = baseUri;
                client.Timeout = settings.Timeout;
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            })
            .AddPolicyHandler(HttpPolicyExtensions.HandleTransientHttpError()
                .WaitAndRetryAsync(settings.RetryCount, attempt => TimeSpan.FromTicks(settings.RetryDelay.Ticks * attempt)));
    }

    private sealed record JsonClientName(string Name);
}
