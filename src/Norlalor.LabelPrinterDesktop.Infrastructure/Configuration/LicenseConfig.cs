/*
 * Holds an optional license URI bound from the License configuration section.
 */
namespace Norlalor.LabelPrinterDesktop.Infrastructure.Configuration;

public class LicenseConfig
{
    public string? Uri { get; set; }
}
