using Norlalor.LabelPrinterDesktop.Core.Settings;

namespace Norlalor.LabelPrinterDesktop.Core.Update;

public class ApplicationUpdaterConfig
{
    public string InstallDirectory { get; init; } = GetDefaultInstallDirectory();

    public string LocalAppDir { get; init; } = PathOptions.GetLocalAppDir();

    public string ExecutableName { get; init; } = AppDomain.CurrentDomain.FriendlyName;

    public readonly string UpdateFileName = "update.zip";
    public readonly string UpdaterScriptFileName = "update.ps1";
    public readonly TimeSpan CheckUpdateInterval = TimeSpan.FromSeconds(120);
    public readonly TimeSpan InvalidUpdateBackoffWait = TimeSpan.FromMinutes(10);
    public int RequiredUpdateConfirmsCount { get; init; } = 3;

    private static string GetDefaultInstallDirectory()
    {
        var path = Environment.ProcessPath;
        if (path == null)
        {
            return Directory.GetCurrentDirectory();
        }

        var info = new FileInfo(path);
        if (info.Directory == null)
        {
            return Directory.GetCurrentDirectory();
        }

        return info.Directory.FullName;
    }
}
