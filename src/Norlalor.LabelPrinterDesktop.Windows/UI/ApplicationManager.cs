/*
 * Turns process-wide Windows events into application events: session end raises
 * SessionEndRequested, and a registered window message sent by a second instance raises
 * ActivationRequested. It also exits and restarts the application and keeps the system awake. It
 * exposes a token that is cancelled when Program reports the end of the message loop.
 * WatchActivationRequests must be called on the UI thread before Exit can take the Mono path.
 */
using System.Diagnostics;
using Norlalor.LabelPrinterDesktop.Core.UI;
using Norlalor.LabelPrinterDesktop.Windows.Common;
using Microsoft.Win32;
using static Norlalor.LabelPrinterDesktop.Windows.Common.NativeMethods;

namespace Norlalor.LabelPrinterDesktop.Windows.UI;

public class ApplicationManager : IApplicationManager, IDisposable
{
    /// <summary>
    /// In milliseconds: Restart blocks the calling thread for 10 seconds before launching the new
    /// process.
    /// </summary>
    private const int DelayBeforeApplicationRestart = 10000;

    /// <summary>
    /// RegisterWindowMessage returns the same id in every process for the same name, so the running
    /// instance and the second instance agree on it.
    /// </summary>
    private static readonly int WM_ACTIVATE = MessageEvents.RegisterWindowMessage("WM_ACTIVATE");

    private readonly CancellationTokenSource _applicationStoppingSource = new();
    private SynchronizationContext? _uiContext;

    /// <summary>
    /// Initialized to empty delegates so they can be raised without a null check.
    /// </summary>
    public event EventHandler SessionEndRequested = delegate { };

    public event EventHandler ActivationRequested = delegate { };

    public CancellationToken ApplicationStopping => _applicationStoppingSource.Token;

    public ApplicationManager()
    {
        SystemEvents.SessionEnded += HandleSessionEnded;
        MessageEvents.MessageReceived += HandleMessageReceived;
    }

    public void Exit()
    {
        // Workaround for Mono: its Application.Exit works only on the UI thread, and a modal loop
        // (the sign-in dialog) takes the quit message without passing it on to the outer loop, as
        // Windows does. So under Mono the exit runs on the UI thread, twice.
        if (_uiContext is null || Type.GetType("Mono.Runtime") is null)
        {
            Application.Exit();
            return;
        }
        _uiContext.Post(_ =>
        {
            Application.Exit();
            _uiContext.Post(_ => Application.Exit(), null);
        }, null);
    }

    public void WatchActivationRequests()
    {
        // Called on the UI thread; Exit uses its context under Mono.
        _uiContext = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        MessageEvents.WatchMessage(WM_ACTIVATE);
    }

    public void PreventAutomaticSleep()
    {
        // The power request keeps the system from sleeping while its handle stays open.
        var context = new REASON_CONTEXT
        {
            Version = 0,
            Flags = POWER_REQUEST_CONTEXT_FLAGS.POWER_REQUEST_CONTEXT_SIMPLE_STRING,
            SimpleReasonString = "Printing labels from Norlalor IS in the background."
        };
        var handle = PowerCreateRequest(ref context);
        PowerSetRequest(handle, POWER_REQUEST_TYPE.PowerRequestSystemRequired);
    }

    public void NotifyApplicationStopping()
    {
        _applicationStoppingSource.Cancel();
    }

    /// <summary>
    /// SystemEvents is static and would otherwise keep this instance reachable, so the handlers are
    /// removed here.
    /// </summary>
    public void Dispose()
    {
        _applicationStoppingSource.Dispose();
        SystemEvents.SessionEnded -= HandleSessionEnded;
        MessageEvents.MessageReceived -= HandleMessageReceived;
    }

    private void HandleSessionEnded(object? sender, SessionEndedEventArgs e)
    {
        SessionEndRequested(this, EventArgs.Empty);
    }

    private void HandleMessageReceived(object? sender, EventArgs e)
    {
        ActivationRequested(this, EventArgs.Empty);
    }

    public static void ActivateRunningApp()
    {
        MessageEvents.SendMessage(WM_ACTIVATE);
    }

    public void Restart()
    {
        Thread.Sleep(DelayBeforeApplicationRestart);
        // skip_mutex lets the new process start even though this one still holds the
        // single-instance mutex.
        Process.Start(Application.ExecutablePath, "skip_mutex");
        Exit();
    }
}
