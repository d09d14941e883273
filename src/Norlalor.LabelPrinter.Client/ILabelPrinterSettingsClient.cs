/*
 * Single operation that sends a pizzeria templates request.
 */
using Norlalor.LabelPrinter.Contracts.Settings;

namespace Norlalor.LabelPrinter.Client;

public interface ILabelPrinterSettingsClient
{
    Task SetPizzeriaTemplates(SetPizzeriaTemplatesRequest request, CancellationToken ct);
}
