using Norlalor.LabelPrinterDesktop.Core.Settings;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Polly;

namespace Norlalor.LabelPrinterDesktop.Core.Labels.Deduplication;

/// <summary>
/// Drops labels whose LabelId was seen within the sliding expiration window.
/// </summary>
public class DeduplicationFilter: ILabelProcessor
{
    private readonly IMemoryCache _cache;
    private readonly ILabelProcessor _next;
    private readonly ILogger<DeduplicationFilter> _logger;
    private readonly DeduplicationFilterOptions _options;
    
    public DeduplicationFilter(
        IOptions<DeduplicationFilterOptions> options,
        IMemoryCache cache,
        ILabelProcessor next,
        ILogger<DeduplicationFilter> logger
    )
    {
        _options = options.Value;
        _cache = cache;
        _next = next;
        _logger = logger;
    }

    public Task Stop(CancellationToken ct)
    {
        return _next.Stop(ct);
    }

    public async Task HandleLabel(Label label, PrinterSettings printerSettings, LabelProcessorCallback onSuccess, CancellationToken ct)
    {
        if (_cache.TryGetValue(label.LabelId, out _))
        {
            _logger.LogInformation("Label {LabelId} was deduplicated", label.LabelId);
            return;
        }
        
        // The entry is stored when disposed, before the next handler runs, so a second delivery
        // during rendering or printing is dropped. If that handler throws, the entry is removed and
        // the same id can be handled again.
        var entry = _cache.CreateEntry(label.LabelId);
        // Each lookup hit resets the window. A label repeated every 5 minutes with the 10-minute
        // default never expires.
        entry.SlidingExpiration = _options.Expiration;
        // Only the presence of the key matters.
        entry.Value = null!;
        entry.Dispose();
        try
        {
            await _next.HandleLabel(label, printerSettings, onSuccess, ct);
        }
        catch
        {
            _cache.Remove(label.LabelId);
            throw;
        }
    }
}

public class DeduplicationFilterOptions
{
    public TimeSpan Expiration { get; init; } = TimeSpan.FromMinutes(10);
}
