/*
 * Declares the print pipeline's structured log entries as partial extension methods on ILogger.
 * The LoggerMessage source generator writes their bodies, so callers write
 * logger.DocumentTrackingRegistered(name) instead of building text. Each entry's event id from
 * LogEventId, its level and its message template are fixed at compile time. Progress steps log at
 * Information, the stale-document cancellation at Warning, and failures at Error with the
 * exception attached.
 */
using Microsoft.Extensions.Logging;
using Norlalor.LabelPrinterDesktop.Core.Logging;
using System;

namespace Norlalor.LabelPrinterDesktop.Windows.Logging;

public static partial class LoggerExtensions
{
    /// <summary>
    /// Source-generated log methods. Event ids 1013 and 2002–2010 must each stay unique within this
    /// class.
    /// </summary>
    [LoggerMessage(
        EventId = LogEventId.HtmlRenderingStarted,
        Level = LogLevel.Information,
        Message = "Starting HTML rendering at {WidthPixels}x{HeightPixels} pixels")]
    public static partial void HtmlRenderingStarted(
        this ILogger logger,
        int widthPixels,
        int heightPixels);

    /// <summary>
    /// Only the logger is passed, so the template must have no placeholders; the generator reports
    /// a build error when a placeholder has no matching parameter.
    /// </summary>
    [LoggerMessage(
        EventId = LogEventId.DocumentQueueSubmissionStarted,
        Level = LogLevel.Information,
        Message = "Submitting document to Windows print queue")]
    public static partial void DocumentQueueSubmissionStarted(this ILogger logger);

    /// <summary>
    /// The Exception parameter becomes the entry's exception and fills no placeholder.
    /// </summary>
    [LoggerMessage(
        EventId = LogEventId.DocumentQueueSubmissionFailed,
        Level = LogLevel.Error,
        Message = "Failed to submit document to Windows print queue")]
    public static partial void DocumentQueueSubmissionFailed(
        this ILogger logger,
        Exception exception);

    /// <summary>
    /// Uses the same DocumentName property as the callback, cancellation and action entries, so all
    /// entries for one document can be filtered together.
    /// </summary>
    [LoggerMessage(
        EventId = LogEventId.DocumentTrackingRegistered,
        Level = LogLevel.Information,
        Message = "Registered document {DocumentName} for print queue tracking")]
    public static partial void DocumentTrackingRegistered(
        this ILogger logger,
        string documentName);

    /// <summary>
    /// The message reports the callback as about to run and QueueSuccessCallbackCompleted reports
    /// it as finished. For one DocumentName, an Invoking entry without a Completed one points at a
    /// callback that did not return.
    /// </summary>
    [LoggerMessage(
        EventId = LogEventId.QueueSuccessCallbackInvoking,
        Level = LogLevel.Information,
        Message = "Document {DocumentName} left print queue; invoking success callback")]
    public static partial void QueueSuccessCallbackInvoking(
        this ILogger logger,
        string documentName);

    /// <summary>
    /// Has the same level and placeholder as the Invoking entry, so only the event id tells the two
    /// apart to filters that ignore message text.
    /// </summary>
    [LoggerMessage(
        EventId = LogEventId.QueueSuccessCallbackCompleted,
        Level = LogLevel.Information,
        Message = "Success callback completed after document {DocumentName} left print queue")]
    public static partial void QueueSuccessCallbackCompleted(
        this ILogger logger,
        string documentName);

    /// <summary>
    /// Written only for tracked documents. Stale jobs that are not tracked are cancelled without
    /// this entry.
    /// </summary>
    [LoggerMessage(
        EventId = LogEventId.StaleDocumentCancellationStarted,
        Level = LogLevel.Warning,
        Message = "Cancelling stale document {DocumentName} from print queue")]
    public static partial void StaleDocumentCancellationStarted(
        this ILogger logger,
        string documentName);

    /// <summary>
    /// Records only the exception; unlike QueueActionFailed, its message names no document.
    /// </summary>
    [LoggerMessage(
        EventId = LogEventId.QueueCleaningFailed,
        Level = LogLevel.Error,
        Message = "Queue cleaning error")]
    public static partial void QueueCleaningFailed(
        this ILogger logger,
        Exception exception);

    /// <summary>
    /// Matches QueueCleaningFailed in level and shape, so only the event id and message tell the
    /// two error paths apart in the logs.
    /// </summary>
    [LoggerMessage(
        EventId = LogEventId.QueueObservingFailed,
        Level = LogLevel.Error,
        Message = "Queue observing error")]
    public static partial void QueueObservingFailed(
        this ILogger logger,
        Exception exception);

    /// <summary>
    /// Placeholders bind to parameters by name. The exception is attached to the entry, not to the
    /// text.
    /// </summary>
    [LoggerMessage(
        EventId = LogEventId.QueueActionFailed,
        Level = LogLevel.Error,
        Message = "Error occured by calling action for document {DocumentName}")]
    public static partial void QueueActionFailed(
        this ILogger logger,
        string documentName,
        Exception exception);
}
