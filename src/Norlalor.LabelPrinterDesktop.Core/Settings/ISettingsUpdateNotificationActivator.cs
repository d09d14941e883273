/*
 * Declares a parameterless activation that returns an IDisposable handle.
 */
using System;

namespace Norlalor.LabelPrinterDesktop.Core.Settings
{
    public interface ISettingsUpdateNotificationActivator
    {
        IDisposable Activate();
    }
}
