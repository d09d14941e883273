/*
 * Deletes leftovers of earlier updates: directories next to the install directory whose names end
 * in "_old", the downloaded archive, and the copied updater script in LocalAppDir. The three steps
 * run in that order inside one try, so the first failure skips the later steps and is only logged.
 * Every filesystem call goes through a protected virtual method, which a subclass can override.
 */
using Norlalor.LabelPrinterDesktop.Core.Update;
using Microsoft.Extensions.Logging;

namespace Norlalor.LabelPrinterDesktop.Core.Update;

public class InstallDirectoryCleaner : IInstallDirectoryCleaner
{
    private readonly ApplicationUpdaterConfig _config;
    private readonly ILogger<InstallDirectoryCleaner> _logger;

    public InstallDirectoryCleaner(
        ApplicationUpdaterConfig config,
        ILogger<InstallDirectoryCleaner> logger)
    {
        _config = config;
        _logger = logger;
    }

    public virtual void CleanInstallationFiles()
    {
        try
        {
            RemoveOldVersion();
            RemoveUpdateArchive();
            RemoveUpdateScriptFile();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error in {nameof(InstallDirectoryCleaner)}");
        }
    }

    private void RemoveUpdateScriptFile()
    {
        var updateScriptFilePath = PathCombine(_config.LocalAppDir, _config.UpdaterScriptFileName);
        if (FileExists(updateScriptFilePath))
        {
            FileDelete(updateScriptFilePath);
        }
    }

    private void RemoveUpdateArchive()
    {
        var updateFilePath = PathCombine(_config.LocalAppDir, _config.UpdateFileName);
        if (FileExists(updateFilePath))
        {
            FileDelete(updateFilePath);
        }
    }

    private void RemoveOldVersion()
    {
        var installationRootDirectory = DirectoryGetParent(_config.InstallDirectory);
        if (installationRootDirectory != null && DirectoryExists(installationRootDirectory))
        {
            // Example: for install directory C:\Apps\Printer, C:\Apps is scanned and
            // C:\Apps\Printer_old is deleted. Any subdirectory there whose full path ends in
            // "_old" goes, and the match is case-sensitive.
            var oldVersionDirectories = GetSubDirectories(installationRootDirectory)
                .Where(x => x.EndsWith("_old"))
                .ToList();

            oldVersionDirectories.ForEach(DirectoryDelete);
        }
        else
        {
            // Also reached when the install directory has no parent, in which case the logged
            // value is null.
            _logger.LogWarning("Directory {InstallDirectory} not exists", installationRootDirectory);
        }
    }

    protected virtual bool DirectoryExists(string path)
    {
        return Directory.Exists(path);
    }

    protected virtual void DirectoryDelete(string path)
    {
        Directory.Delete(path, recursive: true);
    }

    protected virtual string[] GetSubDirectories(string path)
    {
        return Directory.GetDirectories(path);
    }
    protected virtual string? DirectoryGetParent(string path)
    {
        // Returns null for a root path; otherwise it returns the parent's full path.
        return Directory.GetParent(path)?.FullName;
    }

    protected virtual bool FileExists(string path)
    {
        return File.Exists(path);
    }
    protected virtual void FileDelete(string path)
    {
        File.Delete(path);
    }

    protected virtual string PathCombine(string path, string fileName)
    {
        return Path.Combine(path, fileName);
    }
}
