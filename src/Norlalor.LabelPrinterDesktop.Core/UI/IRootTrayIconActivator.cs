/*
 * Declares a parameterless activation returning an IDisposable handle.
 */
using System;

namespace Norlalor.LabelPrinterDesktop.Core.UI
{
    public interface IRootTrayIconActivator
    {
        IDisposable Activate();
    }
}
