/*
 * Keeps a named system mutex so that only one instance of the program runs. TryAcquire hands a
 * wrapper to the process that created the mutex, or to a caller passing reuseMutex, and returns
 * null to everyone else. The wrapper keeps trying to own the mutex on a thread-pool thread.
 */
namespace Norlalor.LabelPrinterDesktop.Windows;

public sealed class ApplicationMutex : IDisposable
{
    private const string MutexName = "LABELPRINTER_DESKTOP_MUTEX";

    private readonly Mutex _mutex;
    private bool _disposed;

    public static IDisposable? TryAcquire(bool reuseMutex)
    {
        var mutex = new Mutex(true, MutexName, out var createNew);

        if (createNew || reuseMutex)
        {
            return new ApplicationMutex(mutex);
        }

        mutex.Dispose();
        return null;
    }

    private ApplicationMutex(Mutex mutex)
    {
        _mutex = mutex;
        Task.Run(AcquireMutexOwnership);
    }

    public void Dispose()
    {
        // Set before the mutex is disposed, so the waiting loop stops and the filter on its catch
        // matches.
        _disposed = true;
        _mutex.Dispose();
    }

    private void AcquireMutexOwnership()
    {
        try
        {
            while (!_disposed)
            {
                if (_mutex.WaitOne(100))
                {
                    return;
                }
            }
        }
        catch (ObjectDisposedException) when (_disposed)
        {
        }
    }
}
