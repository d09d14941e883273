/*
 * Exposes details of the running client: launch id, version strings, client type and device model.
 */
namespace Norlalor.LabelPrinterDesktop.Core.Server;

public interface IClientInfoProvider
{
    string AppLaunchId { get; }

    string AppVersion { get; }

    string AppVersionWithPrefix { get; }

    string ClientType { get; }

    string DeviceModel { get; }
}
