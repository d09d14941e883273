/*
 * Opens the sign-in form as a modal dialog over the settings form, in its own scope, and reports
 * its close through handleDeactivationRequested.
 */
using Norlalor.LabelPrinterDesktop.Core.Auth;
using Norlalor.LabelPrinterDesktop.Core.Settings;
using Norlalor.LabelPrinterDesktop.Core.UI;
using Norlalor.LabelPrinterDesktop.Windows.Auth;
using Norlalor.LabelPrinterDesktop.Windows.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace Norlalor.LabelPrinterDesktop.Windows.UI;

public class SettingsAuthActivator : ISettingsAuthActivator
{
    private readonly IServiceProvider _serviceProvider;

    public SettingsAuthActivator(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public IDisposable Activate(Action handleDeactivationRequested)
    {
        var scope = _serviceProvider.CreateScope();
        var serviceProvider = scope.ServiceProvider;
        var form = serviceProvider.GetRequiredService<AuthForm>();
        FormClosedEventHandler? handleFormClosed = null;
        // The handler removes itself, so the callback fires at most once.
        form.FormClosed += handleFormClosed = (_, _) =>
        {
            form.FormClosed -= handleFormClosed;
            handleDeactivationRequested();
        };
        serviceProvider.GetRequiredService<AuthInteractor>().Activate();
        // Resolved from the provider this activator came from, not from the new scope, so it finds
        // the settings form of the enclosing scope.
        var parentForm = _serviceProvider.GetRequiredService<SettingsForm>();
        // BeginInvoke defers ShowDialog to the form's message loop, so Activate returns its handle
        // before the modal loop starts.
        parentForm.BeginInvoke(() => form.ShowDialog(parentForm));
        return new RunWhenDisposed(() =>
        {
            form.FormClosed -= handleFormClosed;
            form.Close();
            scope.Dispose();
        });
    }
}
