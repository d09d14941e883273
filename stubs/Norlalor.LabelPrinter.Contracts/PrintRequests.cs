// Stand-in for the maker's Norlalor.LabelPrinter.Contracts (package not served): the print
// requests other services send; the endpoint decides the label type.
namespace Norlalor.LabelPrinter.Contracts;

public record PrintPackagingLabelRequest(string LabelId, string TemplateId, IReadOnlyDictionary<string, object> Fields, short Copies = 1);

public record PrintShelfLifeLabelRequest(string LabelId, string TemplateId, IReadOnlyDictionary<string, object> Fields, short Copies = 1);

public record PrintProductDetailsLabelRequest(string LabelId, string TemplateId, IReadOnlyDictionary<string, object> Fields, short Copies = 1);

public record PrintManufactureWarehouseLabelRequest(string LabelId, string TemplateId, IReadOnlyDictionary<string, object> Fields, short Copies = 1);
