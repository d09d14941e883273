/*
 * Resolves server base URIs from the configured servers and the choice saved in settings, and
 * builds each endpoint URI from them. The print hub, version info and logging endpoints fall back
 * to the configured default server. Printer types, auth and heartbeat endpoints throw
 * InvalidOperationException until a configured server is selected. Each property access reads the
 * settings store again.
 */
using System;
using System.Linq;
using Norlalor.LabelPrinterDesktop.Core.Settings;
using Norlalor.LabelPrinterDesktop.Infrastructure.Configuration;
using Microsoft.Extensions.Options;

namespace Norlalor.LabelPrinterDesktop.Core.Server;

public class ServerEndpointsManager
{
    private readonly ISettingsStore _settingsStore;
    private readonly ServersOptions _options;
        
    public ServerEndpointsManager(IOptions<ServersOptions> options, ISettingsStore settingsStore)
    {
        _settingsStore = settingsStore;
        _options = options.Value;
    }

    public Infrastructure.Configuration.ServerConfig? GetSelectedServer()
    {
        var selectedServerUriInStore = _settingsStore.ServerBaseUri.Get();
        if (selectedServerUriInStore is null)
        {
            return null;
        }
        
        // A stored URI that matches no configured server counts as no selection, so
        // NeedToSelectServer returns true again.
        return _options.Servers.FirstOrDefault(x => x.BaseUri == selectedServerUriInStore);
    }

    private Infrastructure.Configuration.ServerConfig GetDefaultServer()
    {
        // The first server flagged Default wins; with none flagged, this throws.
        var defaultServer = _options.Servers.FirstOrDefault(x => x.Default);
        if (defaultServer is null)
        {
            throw new InvalidOperationException("Config does not contain default server");
        }

        return defaultServer;
    }

    public Infrastructure.Configuration.ServerConfig GetSelectedOrDefaultServer()
    {
        return GetSelectedServer() ?? GetDefaultServer();
    }

    private Uri SelectedServerBaseUri =>
        GetSelectedServer()?.BaseUri ?? throw new InvalidOperationException("Server not selected");

    private Uri SelectedServerOrDefaultBaseUri => GetSelectedOrDefaultServer().BaseUri;

    public Uri PrintHubUri => new(SelectedServerOrDefaultBaseUri, "/print");

    public Uri VersionInfoUri => new(SelectedServerOrDefaultBaseUri, "/desktop_client/version/info");

    public Uri FrontLoggerUri => GetSelectedOrDefaultServer().Logging.Endpoint;

    public Uri PrinterTypesUri => new(SelectedServerBaseUri, "/printer-types");

    public Uri AuthDevicesRegisterUri => new(SelectedServerBaseUri, "/auth/devices/register");

    public Uri AuthDevicesCheckRegistrationUri => new(SelectedServerBaseUri, "/auth/devices/check-registration");

    public Uri AuthDevicesRefreshTokenUri => new(SelectedServerBaseUri, "/auth/devices/refresh-token");

    public Uri HeartbeatUri => new(SelectedServerBaseUri, "/heartbeat");

    public void SelectServer(Uri serverBaseUri)
    {
        _settingsStore.ServerBaseUri.Set(serverBaseUri);
    }

    public Infrastructure.Configuration.ServerConfig[] GetServers()
    {
        return _options.Servers;
    }

    public bool NeedToSelectServer()
    {
        return GetSelectedServer() is null;
    }
}
