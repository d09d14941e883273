/*
 * Supplies a template from the Mustache library for a label.
 */
using Norlalor.LabelPrinterDesktop.Core.Labels;
using Mustache;

namespace Norlalor.LabelPrinterDesktop.Core.Rendering;

public interface ITemplateProvider
{
    Task<Template> GetTemplate(Label label, CancellationToken ct);
}
