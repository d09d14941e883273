/*
 * Renders HTML to a PNG image with an offscreen Chromium browser from CefSharp. Initialize must
 * run once before Render. It starts CEF and creates a single browser with an in-memory request
 * context and with scripts and images turned off. Render reuses that browser on every call,
 * resizing it to the label and waiting for painting to settle before it captures a screenshot.
 * Dispose releases the browser and context and then shuts CEF down, after which Render throws
 * again.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CefSharp;
using CefSharp.DevTools.Page;
using CefSharp.OffScreen;
using Norlalor.LabelPrinterDesktop.Core;
using Norlalor.LabelPrinterDesktop.Core.Common;
using Norlalor.LabelPrinterDesktop.Core.Rendering;
using Norlalor.LabelPrinterDesktop.Windows.Logging;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Norlalor.LabelPrinterDesktop.Core.Settings;

namespace Norlalor.LabelPrinterDesktop.Windows.Rendering;

public sealed class CefSharpHtmlRenderer : IHtmlRenderer, ICefSharpHtmlRenderer, IDisposable
{
    private readonly IOptions<PathOptions> _pathOptions;
    private readonly ILogger<CefSharpHtmlRenderer> _logger;

    /// <summary>
    /// Both fields stay null until Initialize runs and are set back to null by Dispose, and Render
    /// checks the browser for this.
    /// </summary>
    private RequestContext? _requestContext;
    private ChromiumWebBrowser? _browser;

    public CefSharpHtmlRenderer(IOptions<PathOptions> pathOptions, ILogger<CefSharpHtmlRenderer> logger)
    {
        _pathOptions = pathOptions;
        _logger = logger;
    }

    public void Initialize()
    {
        // Subprocesses start from the application's own executable, found as the Program assembly
        // path with an .exe extension, and the CEF log and disk cache go to the configured paths.
        var settings = new CefSettings
        {
            BrowserSubprocessPath = Path.ChangeExtension(typeof(Program).Assembly.Location, ".exe"),
            CefCommandLineArgs = { "disable-gpu-shader-disk-cache" },
            LogFile = _pathOptions.Value.CefLogFilePath,
            LogSeverity = LogSeverity.Warning,
            CachePath = _pathOptions.Value.CefCachePath,
        };

        // The dependency check makes CEF verify its required files first, and a false result
        // becomes an exception instead of leaving the browser null.
        if (!Cef.Initialize(settings, performDependencyCheck: true))
        {
            throw new Exception("Unable to initialize CEF.");
        }

        // A null cache path and unpersisted session cookies keep this context from storing its
        // data on disk.
        var context = new RequestContextSettings
        {
            CachePath = null,
            PersistSessionCookies = false,
        };

        _requestContext = new RequestContext(context);

        var browserSettings = new BrowserSettings(false)
        {
            Javascript = CefState.Disabled,
            ImageLoading = CefState.Disabled,
        };

        _browser = new(requestContext: _requestContext, browserSettings: browserSettings);
        _browser.DeviceScaleFactor = 2.0f;
    }

    public void Dispose()
    {
        // The browser is released before the request context it uses, and both before
        // Cef.Shutdown, which must come last.
        _browser?.Dispose();
        _requestContext?.Dispose();

        _requestContext = null;
        _browser = null;

        Cef.Shutdown();
    }

    public async Task<byte[]> Render(string html, Millimeters width, Millimeters height, CancellationToken ct)
    {
        if (_browser is null)
        {
            throw new InvalidOperationException("Browser must be initialized before rendering");
        }

        // Label size in millimetres becomes the browser's pixel size through the shared
        // pixels-per-millimetre constant.
        var pxWidth = width.ToPixels(Constants.Rendering.DefaultPixelsPerMillimeter);
        var pxHeight = height.ToPixels(Constants.Rendering.DefaultPixelsPerMillimeter);

        _browser.Size = new(pxWidth, pxHeight);
        _logger.HtmlRenderingStarted(pxWidth, pxHeight);

        // The HTML is loaded under this base URL and replaces whatever page the previous call left
        // in the shared browser.
        _browser.LoadHtml(html, "http://rendering/");
        // Waits until no new frame has been painted for 100 ms, and the cancellation token applies
        // only to this wait.
        await _browser.WaitForRenderIdleAsync(100, null, ct);

        return await _browser.CaptureScreenshotAsync(CaptureScreenshotFormat.Png);
    }
}
