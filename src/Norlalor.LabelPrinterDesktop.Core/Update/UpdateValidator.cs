/*
 * Accepts an extracted update only if ExecutableName plus ".exe" exists directly in the update
 * directory. Otherwise it reports NO_EXECUTABLE.
 */
using System.Diagnostics.CodeAnalysis;

namespace Norlalor.LabelPrinterDesktop.Core.Update;

public class UpdateValidator : IUpdateValidator
{
    private readonly ApplicationUpdaterConfig _config;

    public UpdateValidator(ApplicationUpdaterConfig config)
    {
        _config = config;
    }

    public bool TryValidateUpdate(string updateDirectory, [NotNullWhen(false)] out string? reasonCode)
    {
        // Checks only that the file exists, not its content or version.
        if (!File.Exists(Path.Combine(updateDirectory, _config.ExecutableName + ".exe")))
        {
            reasonCode = "NO_EXECUTABLE";
            return false;
        }

        reasonCode = null;
        return true;
    }
}
