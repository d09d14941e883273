/*
 * Passes file operations through to System.IO behind IFileSystem, for use by the updater.
 */
using Norlalor.LabelPrinterDesktop.Core.Update;
using System.IO;
using Timer = System.Timers.Timer;

namespace Norlalor.LabelPrinterDesktop.Core.Update;

public class FileSystem : IFileSystem
{
    public async Task WriteTo(string path, Stream source, CancellationToken ct)
    {
        // FileMode.Create truncates an existing file. The source is read from its current position
        // and is not disposed here.
        using var file = new FileStream(path, FileMode.Create);
        await source.CopyToAsync(file, ct);
    }

    public void Copy(string source, string destination, bool overwrite)
    {
        // With overwrite false, copying onto an existing file throws IOException.
        System.IO.File.Copy(source, destination, overwrite);
    }

    public bool FileExists(string path)
    {
        return System.IO.File.Exists(path);
    }

    public void FileDelete(string path)
    {
        System.IO.File.Delete(path);
    }

    public Task<string[]> ReadAllLinesAsync(string path, CancellationToken ct)
    {
        return System.IO.File.ReadAllLinesAsync(path, ct);
    }
}
