using System.Collections;
using System.Drawing.Printing;
using System.Linq;
using System.Reflection;

namespace Norlalor.LabelPrinterDesktop.Windows.Printing;

/// <summary>
/// Workaround for Mono's printing; it does nothing on Windows, where PrintingServicesUnix does not
/// exist. Mono's PrintingServicesUnix.StartDoc sets the document name on a copy of its DOCINFO, so
/// the CUPS job would be titled "Untitled" and the queue manager could not find it by name. During
/// the first PrintPage this sets the title of the document's entry in Mono's static doc_info table,
/// which EndDoc hands to CUPS.
/// </summary>
internal static class MonoPrintingWorkaround
{
    private const BindingFlags AnyField = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

    private static readonly Type? PrintingServicesUnix = typeof(PrintDocument).Assembly.GetType("System.Drawing.Printing.PrintingServicesUnix");
    private static readonly Type? DocInfo = PrintingServicesUnix?.GetNestedType("DOCINFO", BindingFlags.Public | BindingFlags.NonPublic);
    private static readonly FieldInfo? DocInfos = PrintingServicesUnix?.GetField("doc_info", AnyField);
    private static readonly FieldInfo? Title = DocInfo?.GetField("title", AnyField);
    private static readonly FieldInfo? Settings = DocInfo?.GetField("settings", AnyField);

    public static void KeepDocumentName(object sender, PrintPageEventArgs e)
    {
        if (sender is not PrintDocument document || Title is null || Settings is null || DocInfos?.GetValue(null) is not Hashtable docInfos)
        {
            return;
        }

        // Entries are keyed by device context; the document's own is the one made from its PrinterSettings.
        foreach (var key in docInfos.Keys.Cast<object>().ToArray())
        {
            var info = docInfos[key];
            if (ReferenceEquals(Settings.GetValue(info), document.PrinterSettings) && !Equals(Title.GetValue(info), document.DocumentName))
            {
                // The entry is a boxed struct: SetValue changes the box, which is stored back.
                Title.SetValue(info, document.DocumentName);
                docInfos[key] = info;
            }
        }
    }
}
