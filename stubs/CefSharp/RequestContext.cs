// Stand-in for CefSharp's RequestContext: holds where the headless Chromium keeps its profile.
namespace CefSharp;

public sealed class RequestContextSettings
{
    /// <summary>Null or empty: nothing is kept on disk (each render gets a fresh, deleted profile).</summary>
    public string? CachePath { get; set; }

    /// <summary>Only meaningful with a CachePath; a fresh profile keeps no cookies either way.</summary>
    public bool PersistSessionCookies { get; set; }
}

public sealed class RequestContext : IDisposable
{
    public RequestContext(RequestContextSettings settings)
    {
        Settings = settings;
    }

    internal RequestContextSettings Settings { get; }

    internal bool IsDisposed { get; private set; }

    public void Dispose() => IsDisposed = true;
}
