/*
 * Fetches template info by id from a given server using an auth token.
 */
using Norlalor.LabelPrinterDesktop.Core.Rendering;

namespace Norlalor.LabelPrinterDesktop.Core.Server;

public interface ITemplatesClient
{
    Task<TemplateInfo> GetTemplateInfo(Uri serverBaseUri, string templateId, string authToken, CancellationToken ct);
}
