/*
 * Provides source-generated log methods for label processing and the hub connection, plus two
 * scope builders. Each partial method's LoggerMessage attribute fixes an event id from LogEventId,
 * a level and a message template. The generator writes the body, so callers pass only the
 * template's values. The CreateScope overloads turn a label, plus either the hub method name or
 * the printer settings, into key-value pairs for CommonLoggerExtensions.BuildScope. Entries logged
 * inside the resulting using block carry those pairs.
 */
using System;
using Norlalor.LabelPrinterDesktop.Core.Labels;
using Norlalor.LabelPrinterDesktop.Core.Settings;
using Microsoft.Extensions.Logging;
using Norlalor.LabelPrinterDesktop.Core.Logging;

namespace Norlalor.LabelPrinterDesktop.Core.Logging;

public static partial class LoggerExtensions
{
    [LoggerMessage(
        EventId = LogEventId.LabelReceived,
        Level = LogLevel.Information,
        Message = "Received label: {@Label}"
    )]
    public static partial void LabelReceived(this ILogger logger, Label label);

    /// <summary>
    /// It has no parameters, so the text is fixed, and only the event id separates it from other
    /// discard events such as the hub's printer-not-configured warning.
    /// </summary>
    [LoggerMessage(
        EventId = LogEventId.LabelDiscardedDuringTermination,
        Level = LogLevel.Information,
        Message = "Discarding label due to in progress termination"
    )]
    public static partial void LabelDiscardedDuringTermination(this ILogger logger);

    /// <summary>
    /// The template id and other details are not parameters here and reach the entry only through
    /// an enclosing scope.
    /// </summary>
    [LoggerMessage(
        EventId = LogEventId.TemplateFetchStarted,
        Level = LogLevel.Information,
        Message = "Fetching template"
    )]
    public static partial void TemplateFetchStarted(this ILogger logger);

    /// <summary>
    /// The Exception parameter is not a template placeholder. The generator attaches it to the log
    /// record as the entry's exception.
    /// </summary>
    [LoggerMessage(
        EventId = LogEventId.LabelProcessingFailed,
        Level = LogLevel.Error,
        Message = "Label processing failed"
    )]
    public static partial void LabelProcessingFailed(this ILogger logger, Exception exception);

    /// <summary>
    /// Placeholder names match parameter names ignoring case ({Length} to length). Renaming one
    /// without the other breaks code generation.
    /// </summary>
    [LoggerMessage(
        EventId = LogEventId.HtmlRendered,
        Level = LogLevel.Information,
        Message = "Label was converted to HTML of length {Length} characters"
    )]
    public static partial void HtmlRendered(this ILogger logger, int length);

    /// <summary>
    /// This size is in bytes, while HtmlRendered reports a length in characters.
    /// </summary>
    [LoggerMessage(
        EventId = LogEventId.DocumentContentRendered,
        Level = LogLevel.Information,
        Message = "Document content rendered ({Bytes} bytes)"
    )]
    public static partial void DocumentContentRendered(this ILogger logger, int bytes);

    /// <summary>
    /// It uses the same {Bytes} pairing as DocumentContentRendered, and the two differ only in
    /// event id and wording, so filters should match on the event id.
    /// </summary>
    [LoggerMessage(
        EventId = LogEventId.ImageRendered,
        Level = LogLevel.Information,
        Message = "HTML was rendered to {Bytes} bytes image"
    )]
    public static partial void ImageRendered(this ILogger logger, int bytes);

    [LoggerMessage(
        EventId = LogEventId.EmbeddedTestTemplateSelected,
        Level = LogLevel.Information,
        Message = "Using embedded template for test label"
    )]
    public static partial void EmbeddedTestTemplateSelected(this ILogger logger);

    /// <summary>
    /// This is the first of a before/after pair with DocumentSentToSpooler.
    /// </summary>
    [LoggerMessage(
        EventId = LogEventId.DocumentSendingToSpooler,
        Level = LogLevel.Information,
        Message = "Sending document to printer via spooler"
    )]
    public static partial void DocumentSendingToSpooler(this ILogger logger);

    /// <summary>
    /// A Sending entry with no matching Sent entry in the same scope marks a spooler step that
    /// never reached its success log.
    /// </summary>
    [LoggerMessage(
        EventId = LogEventId.DocumentSentToSpooler,
        Level = LogLevel.Information,
        Message = "Document successfully sent to spooler"
    )]
    public static partial void DocumentSentToSpooler(this ILogger logger);

    /// <summary>
    /// It logs at Error without parameters, so neither the server URI nor the token value is
    /// written.
    /// </summary>
    [LoggerMessage(
        EventId = LogEventId.TemplateContextMissing,
        Level = LogLevel.Error,
        Message = "Attempt to get Template without serverBaseUri or authToken"
    )]
    public static partial void TemplateContextMissing(this ILogger logger);

    /// <summary>
    /// It takes no Exception parameter, so unlike LabelProcessingFailed, no exception is attached
    /// to this entry.
    /// </summary>
    [LoggerMessage(
        EventId = LogEventId.TemplateFetchFailed,
        Level = LogLevel.Error,
        Message = "Failed to fetch template info"
    )]
    public static partial void TemplateFetchFailed(this ILogger logger);

    /// <summary>
    /// IDs from 1001 cover label processing and IDs from 3001 cover the hub connection. Each ID
    /// belongs to one message, so new events need unused IDs.
    /// </summary>
    [LoggerMessage(
        EventId = LogEventId.HubConnectionStarting,
        Level = LogLevel.Information,
        Message = "HubConnection starting"
    )]
    public static partial void HubConnectionStarting(this ILogger logger);

    /// <summary>
    /// This pairs with HubConnectionStarting. A Starting entry without Started means the start did
    /// not reach its success log.
    /// </summary>
    [LoggerMessage(
        EventId = LogEventId.HubConnectionStarted,
        Level = LogLevel.Information,
        Message = "HubConnection successfully started"
    )]
    public static partial void HubConnectionStarted(this ILogger logger);

    /// <summary>
    /// Unlike LabelReceived, this takes no label, so label details come only from the scope built
    /// by the hub overload of CreateScope.
    /// </summary>
    [LoggerMessage(
        EventId = LogEventId.HubLabelReceived,
        Level = LogLevel.Information,
        Message = "Received label for processing"
    )]
    public static partial void HubLabelReceived(this ILogger logger);


    /// <summary>
    /// It logs at Warning rather than Information, so it stays visible when Information entries are
    /// filtered out.
    /// </summary>
    [LoggerMessage(
        EventId = LogEventId.HubLabelDiscardedPrinterNotConfigured,
        Level = LogLevel.Warning,
        Message = "Discarding label because printer is not configured"
    )]
    public static partial void HubLabelDiscardedPrinterNotConfigured(this ILogger logger);

    [LoggerMessage(
        EventId = LogEventId.HubConnectionClosedGracefully,
        Level = LogLevel.Information,
        Message = "HubConnection successfully closed"
    )]
    public static partial void HubConnectionClosedGracefully(this ILogger logger);

    /// <summary>
    /// The connection-closed event is split by cause. An authorization failure logs here at
    /// Warning, any other exception logs at Error under its own id, and a close reported as
    /// successful uses HubConnectionClosedGracefully.
    /// </summary>
    [LoggerMessage(
        EventId = LogEventId.HubConnectionClosedAuthorizationFailed,
        Level = LogLevel.Warning,
        Message = "HubConnection closed due to authorization failure"
    )]
    public static partial void HubConnectionClosedAuthorizationFailed(
        this ILogger logger,
        Exception exception);

    /// <summary>
    /// It logs at Error with the exception attached as the entry's exception, not as a placeholder.
    /// </summary>
    [LoggerMessage(
        EventId = LogEventId.HubConnectionClosedWithException,
        Level = LogLevel.Error,
        Message = "HubConnection closed due to an exception"
    )]
    public static partial void HubConnectionClosedWithException(
        this ILogger logger,
        Exception exception);

    /// <summary>
    /// This pairs with HubConnectionStopped in the same way that Starting pairs with Started.
    /// </summary>
    [LoggerMessage(
        EventId = LogEventId.HubConnectionStopping,
        Level = LogLevel.Information,
        Message = "HubConnection stopping"
    )]
    public static partial void HubConnectionStopping(this ILogger logger);

    [LoggerMessage(
        EventId = LogEventId.HubConnectionStopped,
        Level = LogLevel.Information,
        Message = "HubConnection successfully stopped"
    )]
    public static partial void HubConnectionStopped(this ILogger logger);

    /// <summary>
    /// This pairs with HubConfirmSent to bracket one confirm call.
    /// </summary>
    [LoggerMessage(
        EventId = LogEventId.HubConfirmSending,
        Level = LogLevel.Information,
        Message = "Sending Confirm"
    )]
    public static partial void HubConfirmSending(this ILogger logger);

    [LoggerMessage(
        EventId = LogEventId.HubConfirmSent,
        Level = LogLevel.Information,
        Message = "Confirm successfully sent"
    )]
    public static partial void HubConfirmSent(this ILogger logger);

    /// <summary>
    /// It has its own id apart from HubConnectionStopped, so stopping and disposing show up as
    /// separate entries.
    /// </summary>
    [LoggerMessage(
        EventId = LogEventId.HubConnectionDisposed,
        Level = LogLevel.Information,
        Message = "HubConnection was disposed"
    )]
    public static partial void HubConnectionDisposed(this ILogger logger);

    /// <summary>
    /// Scope for a label arriving from the hub. It uses the same key names as the printer overload,
    /// so both scopes can be filtered by the same fields. The result is nullable; callers can still
    /// dispose it with using. label and label.Fields must not be null.
    /// </summary>
    public static IDisposable? CreateScope(
        this ILogger logger,
        Label label,
        string signalRMethod)
    {
        // nameof gives the bare member name, for example "LabelId". Label.Type is logged under
        // LabelType rather than Type.
        return CommonLoggerExtensions.BuildScope(
        [
            new(nameof(Label.LabelId), label.LabelId),
            new("LabelType", label.Type),
            new(nameof(Label.TemplateId), label.TemplateId),
            new(nameof(Label.Copies), label.Copies),
            new("SignalRMethod", signalRMethod),
            new("LabelFieldCount", label.Fields.Count)
        ]);
    }

    /// <summary>
    /// Scope for the print step. It carries the printer name and label dimensions instead of the
    /// hub method name.
    /// </summary>
    public static IDisposable? CreateScope(
        this ILogger logger,
        Label label,
        PrinterSettings printerSettings)
    {
        // This shares LabelId, LabelType, TemplateId, Copies and LabelFieldCount with the hub
        // overload. The nameof calls yield the keys "PrinterName", "LabelWidth" and "LabelHeight".
        // For example, a label with three fields gives eight pairs, with LabelFieldCount 3.
        return CommonLoggerExtensions.BuildScope(
        [
            new(nameof(Label.LabelId), label.LabelId),
            new("LabelType", label.Type),
            new(nameof(Label.TemplateId), label.TemplateId),
            new(nameof(Label.Copies), label.Copies),
            new(nameof(printerSettings.PrinterName), printerSettings.PrinterName),
            new(nameof(printerSettings.LabelWidth), printerSettings.LabelWidth),
            new(nameof(printerSettings.LabelHeight), printerSettings.LabelHeight),
            new("LabelFieldCount", label.Fields.Count)
        ]);
    }
}
