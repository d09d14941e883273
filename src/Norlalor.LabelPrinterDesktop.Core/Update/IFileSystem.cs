/*
 * Wraps the file operations the updater needs: stream writes, copying, existence checks, deletion
 * and reading all lines, with the async ones cancellable.
 */
using System.Threading;
using System.Threading.Tasks;
using System.IO;

namespace Norlalor.LabelPrinterDesktop.Core.Update;

public interface IFileSystem
{
    Task WriteTo(string path, Stream source, CancellationToken ct);
    void Copy(string source, string destination, bool overwrite);
    bool FileExists(string path);
    void FileDelete(string path);
    Task<string[]> ReadAllLinesAsync(string path, CancellationToken ct);
}
