/*
 * Runs PrintQueueManager's two loops against fake printer queues, with the test class itself
 * acting as the clock and the job-info provider. Jobs live in a locked list, and each read of all
 * printers bumps a counter so tests can wait for whole passes. Cancelled jobs drop out of later
 * reads. One test checks that a document's callback waits until no queue holds a job of that exact
 * name and is run again after it throws. The other checks that stale unprinted jobs on configured
 * printers are cancelled without their callback.
 */
extern alias App;
using App::Norlalor.LabelPrinterDesktop.Windows.Printing;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Norlalor.LabelPrinterDesktop.Core.Common;
using Norlalor.LabelPrinterDesktop.Core.Printing;
using Norlalor.LabelPrinterDesktop.Core.Settings;

namespace Norlalor.LabelPrinterDesktop.Tests;

/// <summary>PrintQueueManager's two loops over fake printer queues; each Delay is 1 ms until the test ends.</summary>
public sealed class PrintQueueTests : IClock, IPrinterJobsInfoProvider, IDisposable
{
    /// <summary>
    /// Fixed time makes job ages exact, since a job's submit time is this minus its minutes.
    /// </summary>
    private static readonly DateTime Now = new(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Type 1 has no printer chosen and type 2 uses P1, so P2 belongs to no setting.
    /// </summary>
    private readonly CoreHost _host = new(CoreHost.Settings(printers:
        """[{"LabelType":1,"DisplayName":"none","PrinterName":null,"LabelWidth":58,"LabelHeight":40},{"LabelType":2,"DisplayName":"P1","PrinterName":"P1","LabelWidth":58,"LabelHeight":40}]"""));
    private readonly List<Job> _jobs = new();
    /// <summary>
    /// Set on dispose so later delays never complete and the loops stop reaching the disposed host.
    /// </summary>
    private volatile bool _stopped;
    /// <summary>
    /// Counts full reads. It is bumped with Interlocked and read with Volatile because the loops
    /// run on other threads.
    /// </summary>
    private int _reads;

    private sealed class Job(string printer, string? name, int minutesOld, bool printed = false, bool deleting = false) : IPrintJob
    {
        public readonly string Printer = printer;
        public volatile bool Cancelled;
        public bool IsPrinted => printed;
        public bool IsDeleting => deleting;
        public DateTime TimeJobSubmitted => Now.AddMinutes(-minutesOld);
        public string? Name => name;
        public void Cancel() => Cancelled = true;
    }

    [Fact]
    public async Task Callback_runs_once_its_job_left_every_queue_and_again_if_it_failed()
    {
        var doc = Add("P2", "doc");
        Add("P1", "Doc");
        Add("P1", null);
        var runs = 0;
        // The first run throws and the second succeeds, so a count of two shows the failed
        // callback was retried.
        Start("doc", () => Interlocked.Increment(ref runs) == 1 ? throw new IOException() : Task.CompletedTask);
        // While the P2 job named doc is queued the callback must not run; the P1 jobs named Doc
        // and null don't block it.
        await Passes(3);
        Assert.Equal(0, runs);

        lock (_jobs) _jobs.Remove(doc);
        await CoreHost.Until(() => runs == 2);
        // Three more passes without a third run show a successful callback isn't repeated.
        await Passes(3);
        Assert.Equal(2, runs);
    }

    [Fact]
    public async Task Unprinted_jobs_older_than_the_ttl_on_configured_printers_are_cancelled_without_their_callback()
    {
        // Eleven minutes is past the ten-minute TTL.
        var stale = Add("P1", "stale", 11);
        // These are kept: a printed job, one being deleted, one nine minutes old, and one on P2,
        // which no setting names.
        var kept = new[] { Add("P1", "printed", 11, printed: true), Add("P1", "deleting", 11, deleting: true), Add("P1", "fresh", 9), Add("P2", "other printer", 11) };
        var ran = false;
        Start("stale", () => { ran = true; return Task.CompletedTask; });
        await CoreHost.Until(() => stale.Cancelled);
        await Passes(3);
        Assert.All(kept, j => Assert.False(j.Cancelled, j.Name));
        // A cancelled job's callback isn't run.
        Assert.False(ran);
    }

    private void Start(string documentName, Func<Task> onSuccess)
    {
        var options = Options.Create(new PrintSpoolerOptions { DocumentTtl = TimeSpan.FromMinutes(10) });
        var manager = new PrintQueueManager(this, _host.Start().Get<ISettingsStore>(), this, options, _host.Get<IAsyncHelper>(), NullLogger<PrintQueueManager>.Instance);
        // Registered before the loops run, as the program registers a document while its job is queued.
        manager.ManageDocument(documentName, onSuccess);
        manager.Start();
    }

    private Job Add(string printer, string? name, int minutesOld = 0, bool printed = false, bool deleting = false)
    {
        var job = new Job(printer, name, minutesOld, printed, deleting);
        lock (_jobs) _jobs.Add(job);
        return job;
    }

    private async Task Passes(int count)
    {
        // Waits for count more full reads counted from now.
        var end = Volatile.Read(ref _reads) + count;
        await CoreHost.Until(() => Volatile.Read(ref _reads) >= end);
    }

    private PrintJobsCollection Queue(Func<Job, bool> where)
    {
        // Takes an array snapshot under the lock and leaves out cancelled jobs, so a cancelled job
        // vanishes from every later queue read.
        lock (_jobs) return new PrintJobsCollection(_jobs.Where(j => !j.Cancelled && where(j)).ToArray(), new MemoryStream(), []);
    }

    /// <summary>
    /// A null or empty printer name throws instead of returning a queue.
    /// </summary>
    PrintJobsCollection IPrinterJobsInfoProvider.GetPrintJobInfoCollection(string printerName) =>
        string.IsNullOrEmpty(printerName) ? throw new ArgumentException("no printer") : Queue(j => j.Printer == printerName);

    PrintJobsCollection IPrinterJobsInfoProvider.GetAllPrintersJobInfoCollection()
    {
        Interlocked.Increment(ref _reads);
        return Queue(_ => true);
    }

    DateTime IClock.UtcNow => Now;
    /// <summary>
    /// A 1 ms delay keeps the loops cycling quickly. After stop, a task that never completes parks
    /// them.
    /// </summary>
    Task IClock.Delay(TimeSpan duration) => _stopped ? new TaskCompletionSource<bool>().Task : Task.Delay(1);

    public void Dispose()
    {
        _stopped = true;
        _host.Dispose();
    }
}
