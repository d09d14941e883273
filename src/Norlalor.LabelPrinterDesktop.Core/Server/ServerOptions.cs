/*
 * Binds the list of servers, each with a base address, name, default flag and logging target.
 */
namespace Norlalor.LabelPrinterDesktop.Core.Server;

public class ServerOptions
{
    public ServerConfig[] Servers { get; set; } = [];

    /// <summary>
    /// Passes only if some server is marked default and has a base address. An empty array fails.
    /// </summary>
    public static bool Validate(ServerOptions options)
        => options.Servers.Any(x => x is { Default: true, BaseUri: not null });
}

public class ServerConfig
{
    public required Uri BaseUri { get; init; }
    public string Name { get; set; } = string.Empty;
    public bool Default { get; set; }
    public required LoggingConfig Logging { get; init; }

    public class LoggingConfig
    {
        public required Uri Endpoint { get; init; }
        public required string Environment { get; init; }
        public required string Cluster { get; init; }
    }
}
