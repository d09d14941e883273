/*
 * Runs the given callback on the first Dispose only, then clears it, so later calls do nothing.
 */
namespace Norlalor.LabelPrinterDesktop.Core.UI;

public sealed class RunWhenDisposed : IDisposable
{
    private Action? _callback;

    public RunWhenDisposed(Action? callback)
    {
        _callback = callback;
    }

    public void Dispose()
    {
        _callback?.Invoke();
        _callback = null;
    }
}
