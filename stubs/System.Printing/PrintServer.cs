// Stand-in for System.Printing.PrintServer (the local Windows spooler): the local CUPS server.
namespace System.Printing;

public enum PrintSystemDesiredAccess
{
    UsePrinter = 8,
}

public sealed class PrintServer : IDisposable
{
    private bool _disposed;

    /// <summary>One queue per CUPS destination.</summary>
    public IEnumerable<PrintQueue> GetPrintQueues()
    {
        ThrowIfDisposed();
        return Cups.GetDestinationNames().Select(name => new PrintQueue(this, name)).ToArray();
    }

    public void Dispose() => _disposed = true;

    internal void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(PrintServer));
        }
    }
}
