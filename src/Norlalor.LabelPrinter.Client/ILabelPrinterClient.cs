/*
 * Print operations, one for each label kind, plus a liveness heartbeat; each takes a request
 * contract and a cancellation token.
 */
using Norlalor.LabelPrinter.Contracts;

namespace Norlalor.LabelPrinter.Client;

public interface ILabelPrinterClient
{
    Task PrintPackagingLabel(PrintPackagingLabelRequest request, CancellationToken ct);
    /// <summary>
    /// Drink and snack labels reuse the packaging-label request contract; only the implementation's
    /// endpoint tells them apart.
    /// </summary>
    Task PrintDrinkLabel(PrintPackagingLabelRequest request, CancellationToken ct);
    Task PrintSnacksLabel(PrintPackagingLabelRequest request, CancellationToken ct);
    Task PrintShelfLifeLabel(PrintShelfLifeLabelRequest request, CancellationToken ct);
    Task PrintProductDetailsLabel(PrintProductDetailsLabelRequest request, CancellationToken ct);
    Task PrintManufactureWarehouseLabel(PrintManufactureWarehouseLabelRequest request, CancellationToken ct);

    Task SendHeartbeat(CancellationToken ct);
}
