// Stand-in for CefSharp.BrowserSubprocess.SelfHost: no CEF helper process is ever started here.
namespace CefSharp.BrowserSubprocess;

public static class SelfHost
{
    /// <summary>
    /// -1 for the main process (no "--type=" argument). A "--type=" process would be a CEF helper,
    /// which this stand-in cannot host, so it ends at once with exit code 1.
    /// </summary>
    public static int Main(string[] args)
    {
        return args.Any(a => a.StartsWith("--type=", StringComparison.Ordinal)) ? 1 : -1;
    }
}
