/*
 * Tracks submitted print documents by name and runs each one's success callback once its job is no
 * longer found in any printer queue. Two background loops share one concurrent map from name to
 * callback. The observing loop polls all queues and fires and removes callbacks. The cleaning loop
 * cancels jobs on the configured printers that have waited past the configured lifetime, dropping
 * their callbacks first. The loops run only after Start is called; ManageDocument only registers.
 */
using Norlalor.LabelPrinterDesktop.Core.Common;
using Norlalor.LabelPrinterDesktop.Core.Printing;
using Norlalor.LabelPrinterDesktop.Core.Settings;
using Norlalor.LabelPrinterDesktop.Windows.Logging;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Norlalor.LabelPrinterDesktop.Windows.Printing;

public class PrintQueueManager : IPrintQueueManager
{
    private readonly IClock _clock;
    private readonly ISettingsStore _settingsStore;
    private readonly IPrinterJobsInfoProvider _printerJobsInfoProvider;
    private readonly PrintSpoolerOptions _options;
    private readonly IAsyncHelper _asyncHelper;
    private readonly ILogger<PrintQueueManager> _logger;

    /// <summary>
    /// Keyed by the unique document name the spooler gives each job; both loops and ManageDocument
    /// use it at the same time, hence the concurrent type.
    /// </summary>
    private readonly ConcurrentDictionary<string, Func<Task>> _actionByDocumentName;

    public PrintQueueManager(IClock clock, ISettingsStore settingsStore, IPrinterJobsInfoProvider printerJobsInfoProvider, IOptions<PrintSpoolerOptions> options, IAsyncHelper asyncHelper, ILogger<PrintQueueManager> logger)
    {
        _options = options.Value;

        _clock = clock;
        _settingsStore = settingsStore;
        _printerJobsInfoProvider = printerJobsInfoProvider;
        _asyncHelper = asyncHelper;
        _logger = logger;
        _actionByDocumentName = [];
    }

    /// <summary>
    /// Registering a name that is already tracked replaces its callback, so only the last one
    /// registered runs.
    /// </summary>
    public void ManageDocument(string documentName, Func<Task> onSuccess)
    {
        // Используем AddOrUpdate для потокобезопасной вставки или обновления записей в словаре
        _actionByDocumentName.AddOrUpdate(documentName, onSuccess, (_, _) => onSuccess);
    }

    public void Start()
    {
        // Both loops watch the same token and end together once it is cancelled.
        var cts = new CancellationTokenSource();

        _asyncHelper.RunOrRestartApp(() => RunQueueObserving(cts.Token));
        _asyncHelper.RunOrRestartApp(() => RunQueueCleaning(cts.Token));
    }

    private async Task RunQueueCleaning(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var printerSettings = _settingsStore.PrintSettings.Get()?.GetPrinters();

                if (printerSettings != null)
                {
                    // удаляет "застрявшие/зависшие" документы
                    foreach (var p in printerSettings.Where(p => !string.IsNullOrEmpty(p.PrinterName)))
                    {
                        CancelStalePrintJobs(p.PrinterName!, _options.DocumentTtl);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.QueueCleaningFailed(ex);
            }
            finally
            {
                // Waiting in finally keeps the poll interval even after a failure, so a repeated
                // error cannot make the loop spin.
                await _clock.Delay(_options.ClearDocumentsInterval);
            }
        }
    }

    private void CancelStalePrintJobs(string printerName, TimeSpan documentTtl)
    {
        // Example: with a lifetime of 10 minutes, a job submitted 11 minutes ago falls before the
        // cutoff and is cancelled, while one submitted 9 minutes ago is kept.
        var deleteBefore = _clock.UtcNow - documentTtl;

        using var allPrinterJobs = _printerJobsInfoProvider.GetPrintJobInfoCollection(printerName);

        // docs not printed for too long
        foreach (var job in allPrinterJobs.Where(j => j is { IsPrinted: false, IsDeleting: false } && j.TimeJobSubmitted < deleteBefore))
        {
            // The callback is dropped before cancelling because a cancelled job leaves the queue,
            // and the observing loop would otherwise take it as printed and run its success
            // callback.
            if (job.Name != null && _actionByDocumentName.TryRemove(job.Name, out _))
            {
                _logger.StaleDocumentCancellationStarted(job.Name);
            }

            job.Cancel();
        }
    }

    private async Task RunQueueObserving(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await ApplyActionForPrintedDocument();
            }
            catch (Exception ex)
            {
                _logger.QueueObservingFailed(ex);
            }
            finally
            {
                await _clock.Delay(_options.CheckDocumentStatusInterval);
            }
        }
    }

    private async Task ApplyActionForPrintedDocument()
    {
        using var allPrinterJobs = _printerJobsInfoProvider.GetAllPrintersJobInfoCollection();

        // Keys is a snapshot, so the cleaning loop may remove an entry mid-pass; TryGetValue below
        // then finds nothing and the name is skipped.
        foreach (var documentName in _actionByDocumentName.Keys)
        {
            // Exact, case-sensitive name match; a job without a name matches no document.
            if (!allPrinterJobs.Any(job => documentName.Equals(job.Name)))
            {
                // Документ был перенесен из очереди печатающего устройства в очередь обработки принтера

                if (_actionByDocumentName.TryGetValue(documentName, out var actionToExec))
                {
                    // A failing callback is logged and its entry kept, so it is retried on the
                    // next poll while the document is still absent.
                    try
                    {
                        await actionToExec();
                        // Removing only after success makes each successful callback run once.
                        _actionByDocumentName.Remove(documentName, out _);
                    }
                    catch (Exception ex)
                    {
                        _logger.QueueActionFailed(documentName, ex);
                    }
                }
            }
        }
    }
}
