/*
 * Declares a cancellable asynchronous lookup of the latest downloadable application version.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Norlalor.LabelPrinterDesktop.Core.Update;

public interface IApplicationVersionClient
{
    Task<DownloadableAppVersion> GetLatestVersion(CancellationToken ct);
}
