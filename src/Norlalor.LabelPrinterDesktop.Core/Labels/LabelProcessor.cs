/*
 * Turns a label into a printable document, hands it to a print spooler, and counts labels in
 * flight so shutdown can wait for them. HandleLabel renders through the templater, HTML renderer
 * and document renderer one label at a time, then queues the document. The in-flight count rises
 * before rendering and falls either on a failure or when the spooler runs the completion callback.
 * Stop refuses new labels and waits until that count reaches zero or StopTimeout passes, whichever
 * comes first.
 */
using Norlalor.LabelPrinterDesktop.Core.Common;
using Norlalor.LabelPrinterDesktop.Core.Logging;
using Norlalor.LabelPrinterDesktop.Core.Printing;
using Norlalor.LabelPrinterDesktop.Core.Rendering;
using Norlalor.LabelPrinterDesktop.Core.Settings;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Norlalor.LabelPrinterDesktop.Core.Labels;

public class LabelProcessor : ILabelProcessor
{
    private readonly LabelProcessorOptions _options;
    private readonly IHtmlTemplater _templater;
    private readonly IHtmlRenderer _htmlRenderer;
    private readonly IDocumentRenderer _documentRenderer;
    private readonly IPrintSpooler _printSpooler;
    private readonly ILogger<LabelProcessor> _logger;
    /// <summary>
    /// Set by Stop and never cleared, so once true every new label is dropped.
    /// </summary>
    private bool _terminating;
    /// <summary>
    /// Labels accepted but not yet finished by the spooler callback; changed only through
    /// Interlocked.
    /// </summary>
    private int _inProgressLabelsCount = 0;
    /// <summary>
    /// Allows one render at a time; queueing to the spooler happens after it is released.
    /// </summary>
    private readonly SemaphoreSlim _renderAndQueueSemaphore = new(1, 1);
    
    public LabelProcessor(
        IOptions<LabelProcessorOptions> options,
        IHtmlTemplater templater,
        IHtmlRenderer htmlRenderer,
        IDocumentRenderer documentRenderer,
        IPrintSpooler printSpooler,
        ILogger<LabelProcessor> logger
    )
    {
        _options = options.Value;
        _templater = templater;
        _htmlRenderer = htmlRenderer;
        _documentRenderer = documentRenderer;
        _printSpooler = printSpooler;
        _logger = logger;
    }

    public async Task Stop(CancellationToken ct)
    {
        _terminating = true;

        // The linked source lets the loser of the race below be cancelled once the other finishes,
        // and ends both if ct is cancelled.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // WhenAny does not throw when the delay or the poll is cancelled, so Stop returns normally
        // either way.
        await Task.WhenAny(
            Task.Delay(_options.StopTimeout, cts.Token),
            WaitForAllLabelsToBeHandled(cts.Token)
        );
        cts.Cancel();
    }

    public async Task HandleLabel(Label label, PrinterSettings printerSettings, LabelProcessorCallback onSuccess,
        CancellationToken ct)
    {
        using var scope = _logger.CreateScope(label, printerSettings);

        _logger.LabelReceived(label);
        if(_terminating)
        {
            _logger.LabelDiscardedDuringTermination();
            return;
        }

        Document document;
        try
        {
            // Counted before rendering so Stop also waits for labels still waiting to render; on
            // success the matching decrement happens in the spooler callback, not here.
            Interlocked.Increment(ref _inProgressLabelsCount);
            document = await TryRenderDocument(label, printerSettings, ct);
            SendToSpooler(document, printerSettings.PrinterName, label, onSuccess);
        }
        catch (Exception e)
        {
            // A failed label never reaches the spooler, so its count is released here; the
            // exception, including cancellation while waiting to render, is logged and not
            // rethrown.
            Interlocked.Decrement(ref _inProgressLabelsCount);
            _logger.LabelProcessingFailed(e);
        }
    }

    private async Task<Document> TryRenderDocument(Label label, PrinterSettings printerSettings, CancellationToken ct)
    {
        // Waiting honours ct, so a cancelled label stops waiting instead of holding its place in
        // line.
        await _renderAndQueueSemaphore.WaitAsync(ct);
        try
        {
            return await RenderDocument(label, printerSettings, ct);
        }
        finally
        {
            _renderAndQueueSemaphore.Release();
        }
    }

    private async Task<Document> RenderDocument(Label label, PrinterSettings printerSettings, CancellationToken ct)
    {
        // The same millimetre sizes are used for the HTML image and for the final document.
        var labelWidth = new Millimeters(printerSettings.LabelWidth);
        var labelHeight = new Millimeters(printerSettings.LabelHeight);
        var html = await _templater.ToHtml(label, ct);
        _logger.HtmlRendered(html.Length);
        var png = await _htmlRenderer.Render(html, labelWidth, labelHeight, ct);
        _logger.ImageRendered(png.Length);
        var content = _documentRenderer.RenderContent(png, labelWidth, labelHeight);
        _logger.DocumentContentRendered(content.Length);
        return new Document(label.LabelId, labelWidth, labelHeight, content, label.Copies);
    }

    private void SendToSpooler(Document document, string printerName, Label label, LabelProcessorCallback onSuccess)
    {
        _logger.DocumentSendingToSpooler();
        // The callback runs when the spooler finishes with the document; the count is released
        // even if onSuccess throws.
        _printSpooler.AddToQueue(document, printerName, async () =>
        {
            try
            {
                await onSuccess(label);
            }
            finally
            {
                Interlocked.Decrement(ref _inProgressLabelsCount);
            }
        });
        _logger.DocumentSentToSpooler();
    }

    private async Task WaitForAllLabelsToBeHandled(CancellationToken ct)
    {
        // Polls every 100 ms; the delay throws once ct is cancelled, which ends the poll inside
        // WhenAny.
        while (!ct.IsCancellationRequested && _inProgressLabelsCount != 0)
        {
            await Task.Delay(100, ct);
        }
    }
}

public class LabelProcessorOptions
{
    /// <summary>
    /// Bounds how long Stop waits for labels in flight.
    /// </summary>
    public TimeSpan StopTimeout { get; init; } = TimeSpan.FromSeconds(5);
}
