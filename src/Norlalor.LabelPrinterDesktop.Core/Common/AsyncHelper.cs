/*
 * Runs work on the thread pool and, if that work faults, logs the exception as critical and
 * restarts the application through IApplicationManager. RunOrRestartApp joins the two with a
 * continuation, so a task that completes normally just passes through.
 */
using Norlalor.LabelPrinterDesktop.Core.UI;
using Microsoft.Extensions.Logging;

namespace Norlalor.LabelPrinterDesktop.Core.Common;

public class AsyncHelper : IAsyncHelper
{
    private IApplicationManager _applicationManager;
    private ILogger<AsyncHelper> _logger;

    public AsyncHelper(IApplicationManager applicationManager, ILogger<AsyncHelper> logger)
    {
        _applicationManager = applicationManager;
        _logger = logger;
    }

    public Task RunOrRestartApp(Func<Task> func)
    {
        return Task.Run(func).ContinueWith(LogAndRestartOnFail);
    }

    public void LogAndRestartOnFail(Task task)
    {
        if (!task.IsFaulted)
            return;

        // Logging failures are swallowed so that a broken logger cannot prevent the restart below.
        try
        {
            _logger.LogCritical(
                task.Exception,
                "Application closed by the unhandled message"
            );
        }
        catch
        {
        }

        _applicationManager.Restart();
    }
}
