/*
 * Updater that does nothing: WatchUpdates returns at once and UpdateStarted is never raised.
 */
using Norlalor.LabelPrinterDesktop.Core.Update;

namespace Norlalor.LabelPrinterDesktop.Core.Update;

public class DummyApplicationUpdater : IApplicationUpdater
{
    public void WatchUpdates()
    {
        // Dummy
    }

    public event EventHandler UpdateStarted = (_, _) => { };
}
