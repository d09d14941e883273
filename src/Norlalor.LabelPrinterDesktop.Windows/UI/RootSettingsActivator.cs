/*
 * Shows the settings form in its own scope after activating its interactor, and reports a close by
 * the user through handleDeactivationRequested.
 */
using System.Windows.Forms;
using Norlalor.LabelPrinterDesktop.Core.UI;
using Norlalor.LabelPrinterDesktop.Windows.Common;
using Norlalor.LabelPrinterDesktop.Windows.Settings;
using Microsoft.Extensions.DependencyInjection;
using SettingsInteractor = Norlalor.LabelPrinterDesktop.Core.Settings.SettingsInteractor;

namespace Norlalor.LabelPrinterDesktop.Windows.UI;

public class RootSettingsActivator : IRootSettingsActivator
{
    private readonly IServiceProvider _parentProvider;

    public RootSettingsActivator(IServiceProvider parentProvider)
    {
        _parentProvider = parentProvider;
    }

    public IDisposable Activate(Action handleDeactivationRequested)
    {
        var scope = _parentProvider.CreateScope();
        var serviceProvider = scope.ServiceProvider;
        var form = serviceProvider.GetRequiredService<SettingsForm>();
        FormClosedEventHandler? handleFormClosed = null;
        // The handler removes itself first, so the callback runs at most once.
        form.FormClosed += handleFormClosed = (_, _) =>
        {
            form.FormClosed -= handleFormClosed;
            handleDeactivationRequested();
        };
        serviceProvider.GetRequiredService<SettingsInteractor>().Activate();
        form.Show();
        // Disposing removes the handler before closing, so a close started here does not call
        // handleDeactivationRequested; the scope, and with it the form, is disposed last.
        return new RunWhenDisposed(() =>
        {
            form.FormClosed -= handleFormClosed;
            form.SafeClose();
            scope.Dispose();
        });
    }
}
