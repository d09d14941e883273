/*
 * Describes application lifetime control: exit, restart, sleep prevention, activation watching,
 * plus a stopping token with session-end and activation events.
 */
using System;
using System.Threading;

namespace Norlalor.LabelPrinterDesktop.Core.UI;

public interface IApplicationManager
{
    CancellationToken ApplicationStopping { get; }

    event EventHandler SessionEndRequested;
    event EventHandler ActivationRequested;

    void Exit();
    void Restart();
    void WatchActivationRequests();
    void PreventAutomaticSleep();
    void NotifyApplicationStopping();
}
