namespace Norlalor.LabelPrinterDesktop.Windows;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // DPI-unaware: Windows scales the forms as bitmaps instead of laying them out again.
        Application.SetHighDpiMode(HighDpiMode.DpiUnaware);
    }
}
