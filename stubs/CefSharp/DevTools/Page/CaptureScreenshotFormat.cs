// Stand-in for CefSharp's DevTools Page.CaptureScreenshotFormat; headless Chromium's --screenshot writes PNG only.
namespace CefSharp.DevTools.Page;

public enum CaptureScreenshotFormat
{
    Png,
}
