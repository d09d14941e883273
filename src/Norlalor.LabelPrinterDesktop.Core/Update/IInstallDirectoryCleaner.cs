/*
 * Declares a single operation for cleaning installation files.
 */
namespace Norlalor.LabelPrinterDesktop.Core.Update;

public interface IInstallDirectoryCleaner
{
    void CleanInstallationFiles();
}
