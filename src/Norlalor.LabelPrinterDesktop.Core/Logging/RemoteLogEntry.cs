/*
 * Carries one log event in the shape sent to the remote log server. Environment and cluster must
 * be set when an entry is built, and ApplicationName has no setter, so every entry carries
 * "labelprinter-desktop".
 */
using Microsoft.Extensions.Logging;

namespace Norlalor.LabelPrinterDesktop.Core.Logging;

public class RemoteLogEntry
{
    public LogLevel     Level            { get; set; }
    public string       Content          { get; set; } = null!;
    public DateTimeOffset ClientTimestamp  { get; init; }
    public int?         Country          { get; init; }
    public required string EnvironmentName { get; init; }
    public required string ClusterName     { get; init; }
    public Dictionary<string, object>? AdditionalFields { get; set; }
    public string ApplicationName { get; } = "labelprinter-desktop";
}
