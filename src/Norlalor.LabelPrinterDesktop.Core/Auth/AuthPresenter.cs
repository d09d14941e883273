/*
 * Adapts the auth view for the interactor. It formats codes and localized errors into view
 * properties and turns the view's selection event into a ServerSelected event carrying the chosen
 * base URI.
 */
using Norlalor.LabelPrinterDesktop.Core.Common;
using Norlalor.LabelPrinterDesktop.Infrastructure.Configuration;

namespace Norlalor.LabelPrinterDesktop.Core.Auth;

public class AuthPresenter : IDisposable
{
    public event EventHandler<ServerSelectedEventArgs> ServerSelected = delegate { };

    private readonly IAuthView _authView;
    private readonly IErrorLocalizer _errorLocalizer;

    public AuthPresenter(IAuthView authView, IErrorLocalizer errorLocalizer)
    {
        _authView = authView;
        _errorLocalizer = errorLocalizer;

        _authView.ServerSelected += HandleServerSelected;
    }

    public void Dispose() => _authView.ServerSelected -= HandleServerSelected;

    /// <summary>
    /// Pads to four digits, so 42 shows as 0042.
    /// </summary>
    public void ShowCode(int code) => _authView.PinCode = code.ToString("0000");

    public void ResetCode() => _authView.PinCode = "----";

    public void ShowError(ErrorCode errorCode) => _authView.Error = _errorLocalizer.GetTextFor(errorCode);

    public void ClearError() => _authView.Error = string.Empty;

    public void Complete() => _authView.Complete();

    public void SetAvailableServers(ServerConfig[] servers, Uri? selectedServer) => RunDisablingServerSelectedHandler(() =>
    {
        _authView.SetServers(servers);
        var selectedServerConfig = servers.FirstOrDefault(x => x.BaseUri == selectedServer);
        // With no config matching the URI, FirstOrDefault returns null, which IndexOf maps to -1
        // in an array without null entries.
        _authView.SelectedServerIndex = Array.IndexOf(servers, selectedServerConfig);
    });

    /// <summary>
    /// Detaches the view handler around act so the presenter's own changes to the view are not
    /// reported as user selections.
    /// </summary>
    private void RunDisablingServerSelectedHandler(Action act)
    {
        _authView.ServerSelected -= HandleServerSelected;
        act();
        _authView.ServerSelected += HandleServerSelected;
    }

    private void HandleServerSelected(object? sender, EventArgs e)
    {
        var selected = _authView.SelectedServer;
        // Only a ServerConfig with a base URI is forwarded; anything else is ignored.
        if (selected is ServerConfig { BaseUri: not null } serverConfig)
        {
            ServerSelected(this, new ServerSelectedEventArgs(serverConfig.BaseUri));
        }
    }
}

public class ServerSelectedEventArgs : EventArgs
{
    public Uri SelectedServerBaseUri { get; }

    public ServerSelectedEventArgs(Uri selectedServerBaseUri)
    {
        SelectedServerBaseUri = selectedServerBaseUri;
    }
}
