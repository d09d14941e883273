/*
 * Pairs a version string with a function that fetches that version's archive only when called.
 */
namespace Norlalor.LabelPrinterDesktop.Core.Update;

public class DownloadableAppVersion(string version, Func<CancellationToken, Task<Stream>> download)
{
    public string Version { get; } = version;
    public Func<CancellationToken, Task<Stream>> Download { get; } = download;
}
