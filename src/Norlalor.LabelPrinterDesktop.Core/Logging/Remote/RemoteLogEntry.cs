/*
 * Holds one log record: level and text, client time, optional country and extra fields, and
 * required environment and cluster names.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace Norlalor.LabelPrinterDesktop.Core.Logging.Remote;

public class RemoteLogEntry
{
    public LogLevel Level { get; set; }
    public string? Content { get; set; }
    public DateTimeOffset ClientTimestamp { get; init; }
    public int? Country { get; init; }
    /// <summary>
    /// Required, so object initializers must set both names.
    /// </summary>
    public required string EnvironmentName { get; init; }
    public required string ClusterName { get; init; }
    /// <summary>
    /// Get-only, so every entry carries this fixed name.
    /// </summary>
    public string ApplicationName { get; } = "labelprinter-desktop";
    public Dictionary<string, object>? AdditionalFields { get; set; }
}
