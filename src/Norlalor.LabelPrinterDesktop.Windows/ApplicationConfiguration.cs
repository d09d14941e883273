namespace Norlalor.LabelPrinterDesktop.Windows;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // DPI-unaware: Windows scales the forms as bitmaps instead of laying them out again. A net48
        // program is DPI-unaware unless its manifest says otherwise, so no call is needed.
    }
}
