/*
 * Pushes each name/value pair onto the Serilog log context as a property, so events logged before
 * the returned handle is disposed carry those properties.
 */
using Serilog.Context;
using Serilog.Core.Enrichers;

namespace Norlalor.LabelPrinterDesktop.Core.Logging;

public static class CommonLoggerExtensions {
    public static IDisposable BuildScope(params (string, object)[] scopeItems) {
        return LogContext.Push(scopeItems
            .Select(item => new PropertyEnricher(item.Item1, item.Item2))
            .ToArray());
    }
}
