/*
 * Holds a process-wide table of bearer tokens keyed by an environment code and cluster name pair,
 * filled with four entries by the static constructor.
 */
using Norlalor.LabelPrinterDesktop.Core.Server;
using Serilog.Core;
using Serilog.Events;

namespace Norlalor.LabelPrinterDesktop.Core.Logging.Otlp;

public static class OtlpBearerTokenProvider
{
    static OtlpBearerTokenProvider()
    {
        Tokens = new Dictionary<(string? Environment, string ClusterName), string>();

        Tokens[("p", "yandex")] = "<OTLP_TOKEN_P_YANDEX>";
        
        Tokens[("p", "azure")] = "<OTLP_TOKEN_P_AZURE>";

        Tokens[("l", "yandex")] = "<OTLP_TOKEN_L_YANDEX>";
        
        Tokens[("d", "yandex")] = "<OTLP_TOKEN_D_YANDEX>";
    }

    /// <summary>
    /// Indexing a pair absent from the table throws KeyNotFoundException.
    /// </summary>
    public static Dictionary<(string? Environment, string ClusterName), string> Tokens { get;  }
}
