/*
 * Caches serializer options by key, building each set through its factory and returning the stored
 * instance afterwards.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Norlalor.LabelPrinterDesktop.Core.Common;

public class JsonSerializerOptionsProvider
{
    private readonly ConcurrentDictionary<string, JsonSerializerOptions> _options = new();

    public JsonSerializerOptions Get(string key, Func<JsonSerializerOptions> factory)
    {
        // Under a race the factory may run more than once, but one result is kept; a later factory
        // for an existing key is ignored.
        return _options.GetOrAdd(key, _ => factory());
    }

    public JsonSerializerOptions Default()
    {
        return Get(
            key: "Default",
            factory: () => new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                Converters = { new JsonStringEnumConverter() },
            });
    }
}
