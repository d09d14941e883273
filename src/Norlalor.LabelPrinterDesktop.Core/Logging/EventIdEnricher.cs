/*
 * Turns a structured EventId property with Id and Name fields into two flat properties: EventId
 * holds the number and EventName holds the name. The original structured value is replaced.
 */
using Serilog.Core;
using Serilog.Events;

namespace Norlalor.LabelPrinterDesktop.Core.Logging;

public sealed class EventIdEnricher : ILogEventEnricher {
    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory) {
        logEvent.Properties.TryGetValue("EventId", out var eventIdProperty);
        var eventId =
            GetValue<int>(eventIdProperty, "Id");
        var eventName =
            GetValue<string>(eventIdProperty, "Name");
        // An id of 0, or a missing or non-structured EventId, gives null, so such events carry a
        // null EventId instead of 0.
        logEvent.AddOrUpdateProperty(propertyFactory.CreateProperty("EventId", eventId == 0 ? null : eventId));
        logEvent.AddOrUpdateProperty(
            propertyFactory.CreateProperty("EventName", eventName));
    }

    /// <summary>
    /// Returns the named field only when it is a scalar of type T. A missing property, a missing
    /// field or another type gives default: 0 for int, null for string.
    /// </summary>
    private static T? GetValue<T>(LogEventPropertyValue? eventIdProperty, string propertyName) {
        if (eventIdProperty is StructureValue sv &&
            (sv.Properties.FirstOrDefault(x => x.Name == propertyName)?.Value) is ScalarValue sc &&
            sc.Value is T value) {
            return value;
        }

        return default;
    }
}
