/*
 * Posts a pizzeria templates request as JSON to one fixed settings endpoint through the shared
 * PostJson helper, so a non-success status throws when the returned task is awaited.
 */
using Norlalor.LabelPrinter.Contracts.Settings;

namespace Norlalor.LabelPrinter.Client;

internal class LabelPrinterSettingsClient : ILabelPrinterSettingsClient
{
    private readonly HttpClient _httpClient;
    private const string _setPizzeriaTemplatesUri = "/api/internal/settings/set_pizzeria_templates";

    public LabelPrinterSettingsClient(HttpClient httpClient)
    {
        // A null client fails at construction.
        ArgumentNullException.ThrowIfNull(httpClient);
        _httpClient = httpClient;
    }

    public Task SetPizzeriaTemplates(SetPizzeriaTemplatesRequest request, CancellationToken ct)
    {
        return _httpClient.PostJson(_setPizzeriaTemplatesUri, request, ct);
    }
}
