// Stand-in for the maker's Norlalor.LabelPrinter.Contracts (package not served): what the server
// sends to the desktop clients.
namespace Norlalor.LabelPrinter.Contracts.Clients;

/// <summary>
/// Fields is deserialized into a Dictionary&lt;string, object&gt;.
/// </summary>
public record LabelDtoV2(string LabelId, string TemplateId, int Type, IReadOnlyDictionary<string, object> Fields, short Copies);

public record PrinterType(int LabelType, string DisplayName, int LabelWidth, int LabelHeight);

public record GetPrinterTypesResponse(PrinterType[] PrinterTypes);
