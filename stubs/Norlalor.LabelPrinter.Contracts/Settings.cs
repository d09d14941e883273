// Stand-in for the maker's Norlalor.LabelPrinter.Contracts (package not served): the templates a
// pizzeria's labels are rendered with.
namespace Norlalor.LabelPrinter.Contracts.Settings;

public record SetPizzeriaTemplatesRequest(PizzeriaTemplate[] Templates);

public record PizzeriaTemplate(string Id, string Name, string Content);
