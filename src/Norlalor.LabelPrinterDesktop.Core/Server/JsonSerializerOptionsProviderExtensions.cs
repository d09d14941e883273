/*
 * Derives the serializer options used for server traffic: a copy of the provider's defaults with
 * camelCase property names.
 */
using Norlalor.LabelPrinterDesktop.Core.Common;
using System.Text.Json;

namespace Norlalor.LabelPrinterDesktop.Core.Server;

public static class JsonSerializerOptionsProviderExtensions
{
    /// <summary>
    /// Uses the method name as the key and builds a new options object from the defaults, so the
    /// default instance itself is not changed.
    /// </summary>
    public static JsonSerializerOptions ForHttpClient(this JsonSerializerOptionsProvider provider) =>
        provider.Get(nameof(ForHttpClient), () => new JsonSerializerOptions(provider.Default())
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        });
}
