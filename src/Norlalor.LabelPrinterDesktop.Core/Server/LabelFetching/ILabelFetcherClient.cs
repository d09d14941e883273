/*
 * Declares a label-receiving client: Start takes an auth token, labels arrive through
 * LabelReceived, Stopped reports when receiving ends, and ConfirmLabelPrinting acknowledges a
 * printed label.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Norlalor.LabelPrinterDesktop.Core.Server.LabelFetching;

public interface ILabelFetcherClient
{
    event EventHandler<LabelReceivingStoppedEventArgs> Stopped;
    event EventHandler<LabelReceivedEventArgs> LabelReceived;

    Task Start(string authToken, CancellationToken ct);
    Task Stop(CancellationToken ct);
    Task ConfirmLabelPrinting(string labelId, int labelType, CancellationToken ct);
}
