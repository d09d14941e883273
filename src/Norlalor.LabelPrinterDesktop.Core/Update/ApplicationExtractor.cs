/*
 * Unpacks a downloaded update archive into a target directory and replaces whatever was there
 * before.
 */
using Norlalor.LabelPrinterDesktop.Core.Update;
using Polly;
using Polly.Retry;
using System.IO.Compression;

namespace Norlalor.LabelPrinterDesktop.Core.Update;

public class ApplicationExtractor : IApplicationExtractor
{
    /// <summary>
    /// Retries only on UnauthorizedAccessException, three more times, 20 seconds apart. A locked
    /// directory therefore gets about a minute to free up, and any other exception propagates at
    /// once.
    /// </summary>
    private static readonly RetryPolicy _retryPolicy = Policy
                .Handle<UnauthorizedAccessException>()
                .WaitAndRetry(3, (_) => TimeSpan.FromSeconds(20));

    public void Extract(string newAppVersionArchiveFileName, string extractTo)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(newAppVersionArchiveFileName);
        ArgumentException.ThrowIfNullOrWhiteSpace(extractTo);

        // The delete is inside the retried action, so each attempt starts with no target
        // directory. ExtractToDirectory throws if a file it extracts already exists.
        _retryPolicy.Execute(() =>
        {
            if (Directory.Exists(extractTo))
            {
                Directory.Delete(extractTo, recursive: true);
            }

            ZipFile.ExtractToDirectory(newAppVersionArchiveFileName, extractTo);
        });
    }
}
