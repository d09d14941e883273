/*
 * Fetches printer types from a given server using an auth token.
 */
using Norlalor.LabelPrinter.Contracts.Clients;

namespace Norlalor.LabelPrinterDesktop.Core.Server;

public interface IPrinterTypesFetcherClient
{
    Task<PrinterType[]> GetPrinterTypes(Uri serverBaseUri, string authToken, CancellationToken ct);
}
