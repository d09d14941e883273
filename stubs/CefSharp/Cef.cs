// Stand-in for CefSharp's Cef class: instead of starting CEF it finds Debian's Chromium, which
// ChromiumWebBrowser then runs headless for each screenshot.
namespace CefSharp;

public static class Cef
{
    private static readonly string[] ChromiumPaths = ["/usr/lib/chromium/chromium", "/usr/bin/chromium"];

    internal static string? ChromiumPath { get; private set; }

    internal static CefSettings? Settings { get; private set; }

    public static bool IsInitialized => ChromiumPath is not null;

    /// <summary>Returns false when no Chromium is installed.</summary>
    public static bool Initialize(CefSettings settings, bool performDependencyCheck = false)
    {
        if (IsInitialized)
        {
            throw new InvalidOperationException("Cef.Initialize can only be called once per process.");
        }

        var path = ChromiumPaths.FirstOrDefault(File.Exists);
        if (path is null)
        {
            return false;
        }

        Settings = settings;
        ChromiumPath = path;
        return true;
    }

    public static void Shutdown()
    {
        ChromiumPath = null;
        Settings = null;
    }
}
