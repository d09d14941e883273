/*
 * Turns a label into HTML by asking the template provider for the compiled template that fits the
 * label, then rendering it with the label's field values.
 */
using Norlalor.LabelPrinterDesktop.Core.Labels;

namespace Norlalor.LabelPrinterDesktop.Core.Rendering;

public class HtmlTemplater : IHtmlTemplater
{
    private readonly ITemplateProvider _templateProvider;

    public HtmlTemplater(ITemplateProvider templateProvider)
    {
        _templateProvider = templateProvider;
    }

    public async Task<string> ToHtml(Label label, CancellationToken ct)
    {
        var template = await _templateProvider.GetTemplate(label, ct);
        return template.Render(label.Fields);
    }
}
