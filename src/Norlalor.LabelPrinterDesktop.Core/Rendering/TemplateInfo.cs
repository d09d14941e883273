/*
 * Carries a server template's id, name and raw HTML content.
 */
namespace Norlalor.LabelPrinterDesktop.Core.Rendering;

public record TemplateInfo (string Id, string Name, string Content);
