/*
 * Pairs a sequence of print jobs with the print server and queue handles they were read from, so
 * that one Dispose call releases those handles once the caller is done with the jobs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Norlalor.LabelPrinterDesktop.Core.Printing;

namespace Norlalor.LabelPrinterDesktop.Windows.Printing;

public class PrintJobsCollection : IEnumerable<IPrintJob>, IDisposable
{
    private readonly IEnumerable<IPrintJob> _jobs;
    private readonly IDisposable _printServer;
    private readonly IEnumerable<IDisposable> _printerQueues;

    public PrintJobsCollection(IEnumerable<IPrintJob> jobs, IDisposable printServer, IEnumerable<IDisposable> printerQueues)
    {
        _jobs = jobs;
        _printServer = printServer;
        _printerQueues = printerQueues;
    }

    public void Dispose()
    {
        // The server is released before the queues, and the job sequence itself is not disposed.
        _printServer.Dispose();

        foreach (var printerQueue in _printerQueues)
        {
            printerQueue.Dispose();
        }
    }

    /// <summary>
    /// Enumeration goes straight to the given sequence, so a lazy sequence is evaluated again on
    /// each foreach.
    /// </summary>
    public IEnumerator<IPrintJob> GetEnumerator() => _jobs.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => _jobs.GetEnumerator();
}
