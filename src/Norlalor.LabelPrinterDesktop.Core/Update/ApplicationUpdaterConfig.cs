/*
 * Holds the updater's settings: install and local data folders, the program name, update archive
 * and script file names, and check and backoff timings. Init-only properties get computed defaults
 * that an object initializer can override, while the readonly fields are fixed.
 */
using Norlalor.LabelPrinterDesktop.Core.Settings;

namespace Norlalor.LabelPrinterDesktop.Core.Update;

public class ApplicationUpdaterConfig
{
    public string InstallDirectory { get; init; } = GetDefaultInstallDirectory();

    public string LocalAppDir { get; init; } = PathOptions.GetLocalAppDir();

    // The entry assembly is the program on both runtimes; under Mono FriendlyName keeps ".exe".
    public string ExecutableName { get; init; } = Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetEntryAssembly()?.Location ?? AppDomain.CurrentDomain.FriendlyName);

    public readonly string UpdateFileName = "update.zip";
    public readonly string UpdaterScriptFileName = "update.ps1";
    public readonly TimeSpan CheckUpdateInterval = TimeSpan.FromSeconds(120);
    public readonly TimeSpan InvalidUpdateBackoffWait = TimeSpan.FromMinutes(10);
    public int RequiredUpdateConfirmsCount { get; init; } = 3;

    private static string GetDefaultInstallDirectory()
    {
        // Under Mono Environment.ProcessPath is the mono binary, so the entry assembly gives the folder.
        var path = System.Reflection.Assembly.GetEntryAssembly()?.Location;
        // Without an entry assembly location, the process's current working directory stands in as
        // the install folder.
        if (path == null)
        {
            return Directory.GetCurrentDirectory();
        }

        var info = new FileInfo(path);
        // A path with no parent folder falls back the same way.
        if (info.Directory == null)
        {
            return Directory.GetCurrentDirectory();
        }

        // This is the absolute path of the folder holding the entry assembly.
        return info.Directory.FullName;
    }
}
