/*
 * Prints a label image to a named printer and hands the job's unique name and success callback to
 * the queue manager, which runs the callback once the job leaves the printer queue. Copies come
 * either from the printer's copy count or from repeating the page, as chosen by the copies mode
 * provider. Each page decodes the content bytes as an image and stretches it over the printable
 * area.
 */
using Norlalor.LabelPrinterDesktop.Core.Common;
using Norlalor.LabelPrinterDesktop.Core.Printing;
using Norlalor.LabelPrinterDesktop.Windows.Logging;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Norlalor.LabelPrinterDesktop.Windows.Printing;

public class PrintSpooler : IPrintSpooler
{
    private static readonly Margins ZeroMargins = new(0, 0, 0, 0);

    private readonly IPrintQueueManager _printQueueManager;
    private readonly ICopiesPrintModeProvider _copiesPrintModeProvider;
    private readonly ILogger<PrintSpooler> _logger;

    public PrintSpooler(IPrintQueueManager printQueueManager, ICopiesPrintModeProvider copiesPrintModeProvider, ILogger<PrintSpooler> logger)
    {
        _printQueueManager = printQueueManager;
        _copiesPrintModeProvider = copiesPrintModeProvider;
        _logger = logger;
    }

    public IReadOnlyCollection<string> GetConnectedPrinters()
    {
        return PrinterSettings.InstalledPrinters.Cast<string>().ToArray();
    }

    public void AddToQueue(Document document, string printerName, Func<Task> onSuccess)
    {
        using var printDocument = new PrintDocument();

        var shouldPrintCopiesAsPages = _copiesPrintModeProvider.ShouldPrintCopiesAsPages();

        printDocument.PrinterSettings.PrinterName = printerName;
        // In copies-as-pages mode the printer is asked for one copy and the page handler repeats
        // the image instead; otherwise the driver makes document.Copies copies of a single page.
        printDocument.PrinterSettings.Copies = shouldPrintCopiesAsPages ? (short)1 : document.Copies;

        printDocument.DefaultPageSettings.PaperSize = ToPaperSize(document.Width, document.Height);
        printDocument.DefaultPageSettings.Landscape = false;
        printDocument.DefaultPageSettings.Margins = ZeroMargins;
        printDocument.DefaultPageSettings.Color = false;

        TrySetResolution(printDocument, PrinterResolutionKind.High);

        // The appended GUID gives every submission its own name, so printing the same document
        // twice makes two tracking entries; the queue manager matches this name against job names.
        string documentName = document.Name + Guid.NewGuid();
        printDocument.DocumentName = documentName;
        // Workaround for Mono's printing: keeps DocumentName as the CUPS job title (no effect on Windows).
        printDocument.PrintPage += MonoPrintingWorkaround.KeepDocumentName;
        printDocument.PrintPage += shouldPrintCopiesAsPages
            ? HandlePrintPageCopiesAsPages(document.Content, document.Copies)
            : HandleSinglePrintPage(document.Content);

        _logger.DocumentQueueSubmissionStarted();

        try
        {
            printDocument.Print();

            // Tracking is registered only after Print returns without throwing; a failed
            // submission is logged and rethrown with no callback registered.
            _printQueueManager.ManageDocument(documentName, async () =>
            {
                _logger.QueueSuccessCallbackInvoking(documentName);
                await onSuccess();
                _logger.QueueSuccessCallbackCompleted(documentName);
            });

            _logger.DocumentTrackingRegistered(documentName);
        }
        catch (Exception ex)
        {
            _logger.DocumentQueueSubmissionFailed(ex);
            throw;
        }
    }

    private static PrintPageEventHandler HandleSinglePrintPage(byte[] content)
    {
        return (_, e) =>
        {
            DrawContent(content, e);
            e.HasMorePages = false;
        };
    }

    private static PrintPageEventHandler HandlePrintPageCopiesAsPages(byte[] content, short copies)
    {
        var printedPages = 0;

        return (_, e) =>
        {
            DrawContent(content, e);

            // Example with copies 3: after the first and second pages the count is 1 and 2, both
            // below 3, so more pages follow; after the third it reaches 3 and printing stops. With
            // copies 0, one page is still drawn.
            e.HasMorePages = ++printedPages < copies;
        };
    }

    private static void DrawContent(byte[] content, PrintPageEventArgs e)
    {
        if (e.Graphics is null)
        {
            throw new InvalidOperationException("Graphics is null.");
        }

        // The stream stays open while the image is drawn, as Image.FromStream needs; zero margins
        // make MarginBounds cover the whole page.
        using var ms = new MemoryStream(content);
        using var image = Image.FromStream(ms);
        e.Graphics.DrawImage(image, e.MarginBounds);
    }

    /// <summary>
    /// Uses the first resolution of the requested kind the printer lists; if none matches, the
    /// driver default stays.
    /// </summary>
    private static void TrySetResolution(PrintDocument document, PrinterResolutionKind kind)
    {
        var resolution = document.PrinterSettings.PrinterResolutions.Cast<PrinterResolution>()
            .FirstOrDefault(x => x.Kind == kind);

        if (resolution != null)
        {
            document.DefaultPageSettings.PrinterResolution = resolution;
        }
    }

    private static PaperSize ToPaperSize(Millimeters width, Millimeters height)
    {
        // PaperSize measures in hundredths of an inch, so both sides go through ToCentiinches; the
        // size name is left empty.
        return new PaperSize(string.Empty, width.ToCentiinches(), height.ToCentiinches());
    }
}
