/*
 * Maps the version response XML: an item root with version and url elements. A missing element
 * leaves an empty string.
 */
using Norlalor.LabelPrinterDesktop.Core.Update;
using System.Xml.Serialization;

namespace Norlalor.LabelPrinterDesktop.Core.Update;

[XmlRoot("item")]
public class GetDesktopClientVersionResponse
{
    [XmlElement("version")]
    public string Version { get; set; } = string.Empty;

    [XmlElement("url")]
    public string Url { get; set; } = string.Empty;
}
