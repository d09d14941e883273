// Stand-in for System.Printing.PrintQueue: one CUPS destination, whose active jobs are read on each call.
namespace System.Printing;

public sealed class PrintQueue : IDisposable
{
    private readonly PrintServer _server;
    private bool _disposed;

    /// <summary>Throws when CUPS has no destination of that name, as the spooler does for an unknown printer.</summary>
    public PrintQueue(PrintServer printServer, string printQueueName, PrintSystemDesiredAccess desiredAccess)
        : this(printServer, printQueueName)
    {
        DesiredAccess = desiredAccess;
        Refresh();
    }

    internal PrintQueue(PrintServer printServer, string printQueueName)
    {
        _server = printServer;
        Name = printQueueName;
    }

    public string Name { get; }

    public PrintSystemDesiredAccess DesiredAccess { get; } = PrintSystemDesiredAccess.UsePrinter;

    /// <summary>The queue's current jobs (pending, held or printing), read from CUPS now.</summary>
    public IEnumerable<PrintSystemJobInfo> GetPrintJobInfoCollection()
    {
        ThrowIfDisposed();
        return Cups.GetActiveJobs(Name);
    }

    /// <summary>Checks that the queue still exists.</summary>
    public void Refresh()
    {
        ThrowIfDisposed();
        if (!Cups.GetDestinationNames().Contains(Name))
        {
            throw new InvalidOperationException($"There is no print queue named '{Name}'.");
        }
    }

    public void Dispose() => _disposed = true;

    private void ThrowIfDisposed()
    {
        _server.ThrowIfDisposed();
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(PrintQueue));
        }
    }
}
