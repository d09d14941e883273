/*
 * Activation takes a callback for deactivation requests and returns an IDisposable.
 */
using System;

namespace Norlalor.LabelPrinterDesktop.Core.UI;

public interface IRootSettingsActivator
{
    IDisposable Activate(Action handleDeactivationRequested);
}
