using System.Collections.Generic;

namespace Norlalor.LabelPrinterDesktop.Windows.Common;

/// <summary>
/// Registered window messages between instances: SendMessage broadcasts a message to every
/// top-level window, and a hidden window made by WatchMessage raises MessageReceived when a watched
/// message reaches it.
/// </summary>
public static class MessageEvents
{
    private static readonly IntPtr HWND_BROADCAST = new(0xffff);
    private static readonly HashSet<int> WatchedMessages = [];

    private static MessageWindow? _window;

    public static event EventHandler MessageReceived = delegate { };

    /// <summary>
    /// Every process registering the same name gets the same message id.
    /// </summary>
    public static int RegisterWindowMessage(string name) => NativeMethods.RegisterWindowMessage(name);

    /// <summary>
    /// Must be called on the UI thread: the hidden window receives its messages through that
    /// thread's message loop.
    /// </summary>
    public static void WatchMessage(int message)
    {
        WatchedMessages.Add(message);
        _window ??= new MessageWindow();
    }

    /// <summary>
    /// Posted rather than sent, so a window that does not answer cannot block the caller.
    /// </summary>
    public static void SendMessage(int message)
    {
        NativeMethods.PostMessage(HWND_BROADCAST, message, IntPtr.Zero, IntPtr.Zero);
    }

    private sealed class MessageWindow : NativeWindow
    {
        public MessageWindow()
        {
            // Not a message-only window: those do not receive broadcasts. Without WS_VISIBLE it
            // stays hidden. Mono needs a caption to create it.
            CreateHandle(new CreateParams { Caption = "" });
        }

        protected override void WndProc(ref Message m)
        {
            if (WatchedMessages.Contains(m.Msg))
            {
                MessageReceived(null, EventArgs.Empty);
            }

            base.WndProc(ref m);
        }
    }
}
