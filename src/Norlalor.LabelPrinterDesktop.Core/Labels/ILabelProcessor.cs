/*
 * Declares label handling for given printer settings with a success callback receiving the label,
 * and a cancellable stop.
 */
using Norlalor.LabelPrinterDesktop.Core.Settings;

namespace Norlalor.LabelPrinterDesktop.Core.Labels;

public delegate Task LabelProcessorCallback(Label label);

public interface ILabelProcessor
{
    Task Stop(CancellationToken ct);

    Task HandleLabel(Label label, PrinterSettings printerSettings, LabelProcessorCallback onSuccess, CancellationToken ct);
}
