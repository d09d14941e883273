using System.Runtime.InteropServices;
using Norlalor.LabelPrinterDesktop.Core.Server;

namespace Norlalor.LabelPrinterDesktop.Windows.Server;

/// <summary>
/// Describes this client to the server, the logs and the updater. The values are fixed for the
/// life of the process; AppLaunchId is new on every start.
/// </summary>
public class ClientInfoProvider : IClientInfoProvider
{
    private const string VersionPrefix = "v";

    public ClientInfoProvider()
    {
        // Three parts ("1.0.0"), the form the updater compares with the server's version feed.
        AppVersion = typeof(ClientInfoProvider).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        AppVersionWithPrefix = VersionPrefix + AppVersion;
        AppLaunchId = Guid.NewGuid().ToString();
        DeviceModel = RuntimeInformation.OSDescription;
    }

    public string AppLaunchId { get; }

    public string AppVersion { get; }

    public string AppVersionWithPrefix { get; }

    public string ClientType => "LabelPrinterDesktop";

    public string DeviceModel { get; }
}
