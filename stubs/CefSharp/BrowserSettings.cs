// Stand-in for CefSharp's BrowserSettings: the per-browser switches honoured by the headless Chromium.
namespace CefSharp;

public enum CefState
{
    Default,
    Enabled,
    Disabled,
}

public sealed class BrowserSettings
{
    /// <summary>autoDispose only matters for CEF's native object; kept for the caller.</summary>
    public BrowserSettings(bool autoDispose = false)
    {
        AutoDispose = autoDispose;
    }

    public bool AutoDispose { get; }

    /// <summary>Disabled: a script-src 'none' policy is put into each loaded page.</summary>
    public CefState Javascript { get; set; }

    /// <summary>Disabled: Chromium runs with imagesEnabled=false.</summary>
    public CefState ImageLoading { get; set; }
}
