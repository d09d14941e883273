/*
 * Creates the tray icon view and its interactor in a new scope; resolving them is all that
 * activation does.
 */
using Norlalor.LabelPrinterDesktop.Core.UI;
using Norlalor.LabelPrinterDesktop.Windows.TrayIcon;
using Microsoft.Extensions.DependencyInjection;
using TrayIconInteractor = Norlalor.LabelPrinterDesktop.Core.TrayIcon.TrayIconInteractor;

namespace Norlalor.LabelPrinterDesktop.Windows.UI;

public class RootTrayIconActivator : IRootTrayIconActivator
{
    private readonly IServiceProvider _parentProvider;

    public RootTrayIconActivator(IServiceProvider parentProvider)
    {
        _parentProvider = parentProvider;
    }

    public IDisposable Activate()
    {
        var scope = _parentProvider.CreateScope();
        var serviceProvider = scope.ServiceProvider;
        var trayIcon = serviceProvider.GetRequiredService<TrayIconView>();
        var interactor = serviceProvider.GetRequiredService<TrayIconInteractor>();
        // Disposal runs in order: view, then interactor, then the scope itself.
        return new RunWhenDisposed(() =>
        {
            trayIcon.Dispose();
            interactor.Dispose();
            scope.Dispose();
        });
    }
}
