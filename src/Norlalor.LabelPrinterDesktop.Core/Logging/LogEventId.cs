/*
 * Holds the numeric event ids that log calls pass so label, queue and hub events can be filtered
 * by number; the values are const ints, so C# copies them into each calling assembly at compile
 * time.
 */
namespace Norlalor.LabelPrinterDesktop.Core.Logging;

/// <summary>
/// Changing a value makes new log entries disagree with older ones for the same event.
/// </summary>
public static class LogEventId
{
    /// <summary>
    /// Ids are grouped by thousands: 1xxx label handling and rendering, 2xxx print queue, 3xxx hub
    /// connection. Each id must stay unique, or two events become indistinguishable in logs. New
    /// ids go at the end of their group.
    /// </summary>
    public const int LabelReceived = 1001;
    public const int LabelDiscardedDuringTermination = 1002;
    public const int LabelProcessingFailed = 1003;
    public const int TemplateFetchStarted = 1004;
    public const int HtmlRendered = 1005;
    public const int DocumentContentRendered = 1006;
    public const int ImageRendered = 1007;
    public const int EmbeddedTestTemplateSelected = 1008;
    public const int DocumentSendingToSpooler = 1009;
    public const int DocumentSentToSpooler = 1010;
    public const int TemplateContextMissing = 1011;
    public const int TemplateFetchFailed = 1012;
    /// <summary>
    /// This sits after the rest of its group rather than beside HtmlRendered, following the append
    /// rule; the next label id would be 1014.
    /// </summary>
    public const int HtmlRenderingStarted = 1013;
    /// <summary>
    /// The queue group begins at 2002, and the next queue id would be 2011.
    /// </summary>
    public const int DocumentQueueSubmissionStarted = 2002;
    public const int DocumentQueueSubmissionFailed = 2003;
    public const int DocumentTrackingRegistered = 2004;
    public const int QueueSuccessCallbackInvoking = 2005;
    public const int QueueSuccessCallbackCompleted = 2006;
    public const int StaleDocumentCancellationStarted = 2007;
    public const int QueueCleaningFailed = 2008;
    public const int QueueObservingFailed = 2009;
    public const int QueueActionFailed = 2010;
    /// <summary>
    /// The next hub id would be 3013, after HubConnectionDisposed.
    /// </summary>
    public const int HubConnectionStarting = 3001;
    public const int HubConnectionStarted = 3002;
    public const int HubLabelReceived = 3003;
    public const int HubLabelDiscardedPrinterNotConfigured = 3004;
    public const int HubConnectionClosedGracefully = 3005;
    public const int HubConnectionClosedAuthorizationFailed = 3006;
    public const int HubConnectionClosedWithException = 3007;
    public const int HubConnectionStopping = 3008;
    public const int HubConnectionStopped = 3009;
    public const int HubConfirmSending = 3010;
    public const int HubConfirmSent = 3011;
    public const int HubConnectionDisposed = 3012;
}
