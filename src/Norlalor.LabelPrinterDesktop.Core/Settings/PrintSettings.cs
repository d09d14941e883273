using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.ComponentModel;

namespace Norlalor.LabelPrinterDesktop.Core.Settings;

/// <summary>
/// Printer choices keyed by LabelType, with at most one entry per type. Reads and updates go
/// through a ConcurrentDictionary.
/// </summary>
public class PrintSettings
{
    /// <summary>
    /// Never assigned, so it is always 0. The default printer is the entry with label type 0.
    /// </summary>
    private static readonly int DefaultLabelType;
    private readonly ConcurrentDictionary<int, PrinterSettings> _printers;

    public PrintSettings() : this(Array.Empty<PrinterSettings>())
    {
    }

    /// <summary>
    /// Creates a single default-type entry with a label size of 40 by 110.
    /// </summary>
    public PrintSettings(string defaultPrinter)
        : this(new[]
        {
            new PrinterSettings(DefaultLabelType, "Label printer", defaultPrinter, 40, 110)
        })
    {
    }

    public PrintSettings(PrinterSettings[] printerSettings)
    {
        // Duplicate label types are rejected before the dictionary is built.
        if (printerSettings.GroupBy(x => x.LabelType).Any(x => x.Count() > 1))
        {
            throw new InvalidEnumArgumentException("printerSettings contains duplicate printer types");
        }

        _printers = new ConcurrentDictionary<int, PrinterSettings>(printerSettings.ToDictionary(x => x.LabelType, x => x));
    }

    /// <summary>
    /// Returns null when there is no entry for the default label type.
    /// </summary>
    public string? GetDefaultPrinterName()
    {
        return GetDefaultPrinter()?.PrinterName;
    }

    public PrinterSettings? GetPrinter(int labelType)
    {
        return _printers.TryGetValue(labelType, out PrinterSettings? settings) ? settings : null;
    }

    /// <summary>
    /// Returns a snapshot array. ConcurrentDictionary leaves its order unspecified.
    /// </summary>
    public PrinterSettings[] GetPrinters()
    {
        return _printers.Values.ToArray();
    }

    public void SetPrinterName(PrinterSettings printerSettings, string? printerName)
    {
        // Works as a compare-and-swap. The update applies only if the stored entry still equals
        // printerSettings by record value equality. If the entry was changed or removed in the
        // meantime, nothing happens and no error is raised.
        _printers.TryUpdate(printerSettings.LabelType, printerSettings with { PrinterName = printerName }, printerSettings);
    }

    /// <summary>
    /// Synchronizes the stored printers with the given printer types.
    /// </summary>
    /// <remarks>
    /// Printers whose label type is not among printerTypes are removed. A printer type without a stored
    /// printer is added with an empty printer name; for an existing one, its label type, display name
    /// and label size are updated while the chosen printer name is kept.
    /// </remarks>
    /// <param name="printerTypes">The printer types to keep settings for</param>
    public void SetPrinterTypes(PrinterType[] printerTypes)
    {
        // ConcurrentDictionary.Keys is a snapshot, so removing entries inside this loop does not
        // break the enumeration.
        foreach (int key in _printers.Keys)
        {
            if (printerTypes.All(p => p.LabelType != key))
            {
                _printers.TryRemove(key, out var _);
            }
        }

        foreach (PrinterType printerType in printerTypes)
        {
            _printers.AddOrUpdate(
                printerType.LabelType,
                _ => new PrinterSettings(printerType.LabelType, printerType.DisplayName, string.Empty,
                    printerType.LabelWidth, printerType.LabelHeight),
                (_, settings) => settings with
                {
                    LabelType = printerType.LabelType,
                    DisplayName = printerType.DisplayName,
                    LabelWidth = printerType.LabelWidth,
                    LabelHeight = printerType.LabelHeight
                });
        }
    }

    private PrinterSettings? GetDefaultPrinter()
    {
        return GetPrinter(DefaultLabelType);
    }
}
