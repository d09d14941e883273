using System;
using System.Windows.Forms;

namespace Norlalor.LabelPrinterDesktop.Windows.Common;

public static class FormExtensions
{
    /// <summary>
    /// When called off the UI thread, Invoke blocks the caller until the action has run on the
    /// form's thread.
    /// </summary>
    public static void PerformOnUIThread(this Form form, Action action)
    {
        if (form.InvokeRequired)
        {
            form.Invoke(action);
        }
        else
        {
            action();
        }
    }

    /// <summary>
    /// As PerformOnUIThread, but a disposed form is skipped. Before the handle exists the action
    /// runs on the calling thread.
    /// </summary>
    public static void PerformOnUIThreadUnlessDisposed(this Form form, Action action)
    {
        if (!form.IsDisposed)
        {
            form.PerformOnUIThread(action);
        }
    }

    /// <summary>
    /// Closes the form on its UI thread; a form already closed and disposed is left alone.
    /// </summary>
    public static void SafeClose(this Form form)
    {
        if (form.IsDisposed || form.Disposing)
        {
            return;
        }

        form.PerformOnUIThread(() =>
        {
            if (!form.IsDisposed && !form.Disposing)
            {
                form.Close();
            }
        });
    }
}
