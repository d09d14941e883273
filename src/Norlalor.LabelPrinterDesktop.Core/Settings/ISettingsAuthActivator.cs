/*
 * Activation takes a callback for deactivation requests and returns an IDisposable.
 */
using System;

namespace Norlalor.LabelPrinterDesktop.Core.Settings
{
    public interface ISettingsAuthActivator
    {
        IDisposable Activate(Action handleDeactivationRequested);
    }
}
