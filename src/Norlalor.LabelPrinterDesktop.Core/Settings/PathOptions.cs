/*
 * Builds the application's file and folder locations under one data folder, which by default is a
 * fixed subfolder of the user's local application data directory. Each path property combines that
 * folder with a fixed name on every read, so a caller that sets ApplicationDataFolderPath through
 * init moves all of the paths together.
 */
namespace Norlalor.LabelPrinterDesktop.Core.Settings;

public class PathOptions
{
    private const string LogFileName = "log.log";
    private const string DeferredLogFileName = "deferred_log.log";
    private const string SettingsFileName = "settings.json";
    private const string CefLogFileName = "cef.log";
    private const string CefCacheDirName = "cef_cache";

    public string ApplicationDataFolderPath { get; init; } = GetLocalAppDir();
    public string LogFilePath => Path.Combine(ApplicationDataFolderPath, LogFileName);
    public string DeferredLogFilePath => Path.Combine(ApplicationDataFolderPath, DeferredLogFileName);
    public string SettingsFilePath => Path.Combine(ApplicationDataFolderPath, SettingsFileName);
    public string CefLogFilePath => Path.Combine(ApplicationDataFolderPath, CefLogFileName);
    public string CefCachePath => Path.Combine(ApplicationDataFolderPath, CefCacheDirName);

    internal static string GetLocalAppDir()
    {
        const string localAppDataDir = "dodolabelprinter";
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), localAppDataDir);
    }
}
