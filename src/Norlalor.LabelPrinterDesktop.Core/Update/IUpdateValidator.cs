/*
 * Try-pattern validation of an update directory; reasonCode is non-null whenever validation fails.
 */
using System.Diagnostics.CodeAnalysis;

namespace Norlalor.LabelPrinterDesktop.Core.Update;

public interface IUpdateValidator
{
    bool TryValidateUpdate(string updateDirectory, [NotNullWhen(false)] out string? reasonCode);
}
