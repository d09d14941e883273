/*
 * Implements the print client by mapping each method to a fixed relative endpoint and posting its
 * request as JSON through the shared PostJson helper. Each method returns the helper's task
 * directly, so HTTP failures and cancellation reach the caller only when that task is awaited.
 */
using Norlalor.LabelPrinter.Contracts;

namespace Norlalor.LabelPrinter.Client;

internal class LabelPrinterClient : ILabelPrinterClient
{
    /// <summary>
    /// The constants below are relative paths, so they resolve against this HttpClient's
    /// BaseAddress, which must therefore be set.
    /// </summary>
    private readonly HttpClient _httpClient;
    private const string _printPackagingLabelUri = "/api/internal/print/packaging_label";
    private const string _printShelfLifeLabelUri = "/api/internal/print/shelf_life_label";
    private const string _printProductDetailsLabelUri = "/api/internal/print/product_details_label";
    private const string _printDrinkLabelUri = "/api/internal/print/drink_label";
    private const string _printSnacksLabelUri = "/api/internal/print/snacks_label";
    private const string _printManufactureWarehouseLabelUri = "/api/internal/print/manufacture_warehouse_label";
    /// <summary>
    /// The heartbeat path sits outside the /api/internal prefix that every print endpoint shares.
    /// </summary>
    private const string _heartbeatUri = "/heartbeat";

    public LabelPrinterClient(HttpClient httpClient)
    {
        // A missing client fails here at construction instead of at the first request.
        ArgumentNullException.ThrowIfNull(httpClient);
        _httpClient = httpClient;
    }

    public Task PrintPackagingLabel(PrintPackagingLabelRequest request, CancellationToken ct)
    {
        return _httpClient.PostJson(_printPackagingLabelUri, request, ct);
    }

    public Task PrintDrinkLabel(PrintPackagingLabelRequest request, CancellationToken ct)
    {
        return _httpClient.PostJson(_printDrinkLabelUri, request, ct);
    }

    public Task PrintSnacksLabel(PrintPackagingLabelRequest request, CancellationToken ct)
    {
        return _httpClient.PostJson(_printSnacksLabelUri, request, ct);
    }

    public Task PrintShelfLifeLabel(PrintShelfLifeLabelRequest request, CancellationToken ct)
    {
        return _httpClient.PostJson(_printShelfLifeLabelUri, request, ct);
    }

    public Task PrintProductDetailsLabel(PrintProductDetailsLabelRequest request, CancellationToken ct)
    {
        return _httpClient.PostJson(_printProductDetailsLabelUri, request, ct);
    }

    public Task PrintManufactureWarehouseLabel(PrintManufactureWarehouseLabelRequest request, CancellationToken ct)
    {
        return _httpClient.PostJson(_printManufactureWarehouseLabelUri, request, ct);
    }

    public Task SendHeartbeat(CancellationToken ct)
    {
        // An empty anonymous object serializes to {}, so the heartbeat posts an empty JSON object
        // rather than an empty body.
        var request = new { };
        return _httpClient.PostJson(_heartbeatUri, request, ct);
    }
}
