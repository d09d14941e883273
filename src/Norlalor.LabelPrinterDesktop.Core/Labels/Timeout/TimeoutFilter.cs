/*
 * Wraps the next label processor in a pessimistic 15-second timeout. When this filter's own
 * timeout expires, the wait is abandoned and the timeout is logged instead of thrown. A
 * TimeoutRejectedException coming from inside the next processor is marked in the Polly context so
 * it is rethrown, as are all other failures.
 */
using Norlalor.LabelPrinterDesktop.Core.Settings;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Timeout;

namespace Norlalor.LabelPrinterDesktop.Core.Labels.Timeout;

public class TimeoutFilter: ILabelProcessor
{
    private ILabelProcessor _next;
    private ILogger<TimeoutFilter> _logger;
    
    public TimeoutFilter(ILabelProcessor next, ILogger<TimeoutFilter> logger)
    {
        _next = next;
        _logger = logger;
    }

    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
    
    private const string IsInnerTimeoutContextKey = "IsInnerTimeout";
    /// <summary>
    /// Pessimistic mode returns after the timeout even if the next processor ignores innerCt; that
    /// work keeps running in the background.
    /// </summary>
    private readonly AsyncTimeoutPolicy _timeoutPolicy = Policy
        .TimeoutAsync(Timeout, TimeoutStrategy.Pessimistic);

    public Task Stop(CancellationToken ct)
    {
        return _next.Stop(ct);
    }

    public async Task HandleLabel(Label label, PrinterSettings printerSettings, LabelProcessorCallback onSuccess, CancellationToken ct)
    {
        var result = await _timeoutPolicy.ExecuteAndCaptureAsync(async (ctx, innerCt) =>
        {
            try
            {
                await _next.HandleLabel(label, printerSettings, onSuccess, innerCt);
            }
            catch (TimeoutRejectedException)
            {
                ctx[IsInnerTimeoutContextKey] = true;
                throw;
            }
        }, new Context(), ct);
        
        if (result.Outcome == OutcomeType.Failure)
        {
            var isRejectedException = result.FinalException is TimeoutRejectedException;
            var isInnerTimeoutContext = result.Context.ContainsKey(IsInnerTimeoutContextKey);
            // Only this filter's own timeout is swallowed; an inner timeout carries the context
            // flag and, like any other exception, is rethrown.
            if(isRejectedException && !isInnerTimeoutContext)
            {
                _logger.LogError(result.FinalException, "Label {LabelId} was rejected due to timeout of {Timeout} expiring", label.LabelId, Timeout);
            }
            else
            {
                throw result.FinalException;
            }
        }
    }
}
