/*
 * Creates a DI scope and activates the RootInteractor resolved in it. It returns the scope, so
 * disposing it disposes each scoped service made there.
 */
using Norlalor.LabelPrinterDesktop.Core.UI;
using Microsoft.Extensions.DependencyInjection;

namespace Norlalor.LabelPrinterDesktop.Windows.UI;

public class RootActivator
{
    private readonly IServiceProvider _parentProvider;

    public RootActivator(IServiceProvider parentProvider)
    {
        _parentProvider = parentProvider;
    }

    public IDisposable Activate()
    {
        var scope = _parentProvider.CreateScope();
        scope.ServiceProvider.GetRequiredService<RootInteractor>().Activate();
        return scope;
    }
}
