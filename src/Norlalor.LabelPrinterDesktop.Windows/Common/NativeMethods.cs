using System.Runtime.InteropServices;

namespace Norlalor.LabelPrinterDesktop.Windows.Common;

/// <summary>
/// Win32 calls: power requests (kernel32) and window messages (user32). "kernel32" without ".dll"
/// also resolves under Mono, where every "kernel32.dll" import is mapped to the runtime itself.
/// </summary>
internal static class NativeMethods
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct REASON_CONTEXT
    {
        public uint Version;
        public POWER_REQUEST_CONTEXT_FLAGS Flags;
        // First member of the Reason union; the detailed form is not used.
        [MarshalAs(UnmanagedType.LPWStr)]
        public string SimpleReasonString;
    }

    [Flags]
    public enum POWER_REQUEST_CONTEXT_FLAGS : uint
    {
        POWER_REQUEST_CONTEXT_DETAILED_STRING = 0x00000002,
        POWER_REQUEST_CONTEXT_SIMPLE_STRING = 0x00000001,
    }

    public enum POWER_REQUEST_TYPE
    {
        PowerRequestDisplayRequired,
        PowerRequestSystemRequired,
        PowerRequestAwayModeRequired,
        PowerRequestExecutionRequired,
    }

    [DllImport("kernel32", SetLastError = true)]
    public static extern IntPtr PowerCreateRequest(ref REASON_CONTEXT context);

    [DllImport("kernel32", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool PowerSetRequest(IntPtr powerRequest, POWER_REQUEST_TYPE requestType);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int RegisterWindowMessage(string lpString);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
}
