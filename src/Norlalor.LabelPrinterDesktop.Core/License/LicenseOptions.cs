/*
 * Holds the bound license settings, whose optional Uri may be absent.
 */
namespace Norlalor.LabelPrinterDesktop.Core.License;

public class LicenseOptions
{
    public required LicenseConfig License { get; set; }
}

public class LicenseConfig
{
    public string? Uri { get; set; }
}
