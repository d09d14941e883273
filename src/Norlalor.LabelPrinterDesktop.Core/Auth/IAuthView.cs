/*
 * Declares the registration view: write-only code and error text, a server list with selection,
 * completion and a selection event.
 */
using Norlalor.LabelPrinterDesktop.Infrastructure.Configuration;

namespace Norlalor.LabelPrinterDesktop.Core.Auth;

public interface IAuthView
{
    string PinCode { set; }
    string Error { set; }

    void Complete();

    void SetServers(ServerConfig[] servers);
    int SelectedServerIndex { set; }
    object? SelectedServer { get; }
    event EventHandler ServerSelected;
}
