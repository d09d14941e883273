/*
 * Declares extraction of a new-version archive file into a target directory.
 */
namespace Norlalor.LabelPrinterDesktop.Core.Update;

public interface IApplicationExtractor
{
    void Extract(string newAppVersionArchiveFileName, string extractTo);
}
