// Stand-in for CefSharp's CefSettings: the settings that reach the headless Chromium command line.
namespace CefSharp;

public enum LogSeverity
{
    Default,
    Verbose,
    Info,
    Warning,
    Error,
    Fatal,
    Disable = 99,
}

/// <summary>Chromium switches without the leading "--"; an empty value means a plain flag.</summary>
public sealed class CommandLineArgDictionary : Dictionary<string, string>
{
    public void Add(string name) => Add(name, string.Empty);
}

public sealed class CefSettings
{
    /// <summary>Kept for the caller; no CEF subprocess is started here.</summary>
    public string? BrowserSubprocessPath { get; set; }

    public CommandLineArgDictionary CefCommandLineArgs { get; } = [];

    /// <summary>Chromium's stderr output at LogSeverity or above is appended here.</summary>
    public string? LogFile { get; set; }

    public LogSeverity LogSeverity { get; set; }

    /// <summary>Chromium's profile folder for browsers made without a RequestContext.</summary>
    public string? CachePath { get; set; }

    internal IEnumerable<string> ToSwitches()
    {
        foreach (var arg in CefCommandLineArgs)
        {
            yield return arg.Value.Length == 0 ? $"--{arg.Key}" : $"--{arg.Key}={arg.Value}";
        }

        // Chromium's levels: 0 info, 1 warning, 2 error, 3 fatal.
        int? level = LogSeverity switch
        {
            LogSeverity.Verbose or LogSeverity.Info => 0,
            LogSeverity.Default or LogSeverity.Warning => 1,
            LogSeverity.Error => 2,
            LogSeverity.Fatal => 3,
            _ => null,
        };
        if (level is not null)
        {
            yield return $"--log-level={level}";
        }
    }
}
