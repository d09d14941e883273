/*
 * Registers the heartbeat parts: a named HttpClient, one shared heartbeat client, and one
 * HeartbeatService per scope, which the container disposes together with its scope.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Norlalor.LabelPrinterDesktop.Core.Server.Heartbeat;

public static class HeartbeatServiceCollectionExtensions
{
    public const string ClientName = "LabelPrinterServer";

    public static IServiceCollection AddHeartbeat(this IServiceCollection services)
    {
        services.AddHttpClient(ClientName);
        services.AddSingleton<IHeartbeatClient, HeartbeatClient>();
        services.AddScoped<HeartbeatService>();
        return services;
    }
}
