/*
 * Declares starting update watching and an event raised when an update starts.
 */
using System;

namespace Norlalor.LabelPrinterDesktop.Core.Update;

public interface IApplicationUpdater
{
    void WatchUpdates();

    event EventHandler UpdateStarted;
}
