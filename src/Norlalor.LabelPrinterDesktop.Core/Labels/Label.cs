/*
 * Defines the label record passed through the printing pipeline, and builds labels either as a
 * test print or from a received LabelDtoV2.
 */
using System.Text.Json.Serialization;
using Norlalor.LabelPrinter.Contracts.Clients;

namespace Norlalor.LabelPrinterDesktop.Core.Labels;

public record Label(string LabelId, string TemplateId, int Type, Dictionary<string, object> Fields, short Copies);

public static class LabelFactory
{
    public static Label CreateTestLabel(int width, int height, DateTime dateTime, string version)
    {
        var fields = new Dictionary<string, object>
        {
            ["Width"] = width,
            ["Height"] = height,
            ["DateTime"] = dateTime,
            ["Version"] = version ?? string.Empty,
        };
        // Test labels get a fresh id from Uuid.CreateVersion7, the test template, type 0 and one
        // copy; a null version was turned into an empty string above.
        return new Label(Primitives.Uuid.CreateVersion7().ToString(), TemplateId: Constants.TemplateIds.TestTemplateId, 0, fields, 1);
    }

    /// <summary>
    /// The cast throws InvalidCastException if dto.Fields holds another dictionary type.
    /// </summary>
    public static Label CreateLabelFrom(LabelDtoV2 dto)
    {
        return new Label(
            dto.LabelId, 
            dto.TemplateId, 
            dto.Type, 
            (Dictionary<string, object>)dto.Fields, 
            dto.Copies
        );
    }
}
