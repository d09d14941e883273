using Norlalor.LabelPrinterDesktop.Core.Settings;
using Norlalor.LabelPrinterDesktop.Core.UI;
using Norlalor.LabelPrinterDesktop.Windows.Common;
using Norlalor.LabelPrinterDesktop.Windows.Settings;
using Norlalor.LabelPrinterDesktop.Windows.Update;
using Microsoft.Extensions.DependencyInjection;

namespace Norlalor.LabelPrinterDesktop.Windows.UI;

public class SettingsUpdateNotificationActivator : ISettingsUpdateNotificationActivator
{
    private readonly IServiceProvider _serviceProvider;

    public SettingsUpdateNotificationActivator(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public IDisposable Activate()
    {
        // This activator is scoped, so _serviceProvider is the settings scope and the SettingsForm
        // below is the one already shown.
        var scope = _serviceProvider.CreateScope();
        var parentForm = _serviceProvider.GetRequiredService<SettingsForm>();
        // The updater raises UpdateStarted on a worker thread: the form is created on the settings
        // window's thread, and shown from its message loop.
        UpdateNotificationForm form = null!;
        parentForm.PerformOnUIThread(() => form = scope.ServiceProvider.GetRequiredService<UpdateNotificationForm>());
        parentForm.BeginInvoke(() => form.Show(parentForm));
        return new RunWhenDisposed(() =>
        {
            form.SafeClose();
            scope.Dispose();
        });
    }
}
