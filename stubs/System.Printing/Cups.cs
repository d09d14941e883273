// Stand-in plumbing for System.Printing: the few libcups calls that the spooler stand-in reads and cancels jobs with.
using System.Runtime.InteropServices;

namespace System.Printing;

/// <summary>
/// The real System.Printing works through the Windows print spooler. This stub instead reads
/// printer names and jobs from CUPS, and cancels jobs there, by calling libcups.so.2 through
/// P/Invoke. Every call into this class therefore fails with a DllNotFoundException on a machine
/// where that library cannot be loaded.
/// </summary>
internal static class Cups
{
    private const string Library = "libcups.so.2";

    /// <summary>ipp_jstate_t values.</summary>
    internal const int JobCanceled = 7;
    internal const int JobCompleted = 9;

    /// <summary>cups_job_t (80 bytes on 64-bit Linux).</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CupsJob
    {
        public int Id;
        public IntPtr Dest;
        public IntPtr Title;
        public IntPtr User;
        public IntPtr Format;
        public int State;
        public int Size;
        public int Priority;
        public long CompletedTime;
        public long CreationTime;
        public long ProcessingTime;
    }

    /// <summary>cups_dest_t.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CupsDest
    {
        public IntPtr Name;
        public IntPtr Instance;
        public int IsDefault;
        public int NumOptions;
        public IntPtr Options;
    }

    /// <summary>The names of all destinations, without lpoptions instances.</summary>
    internal static string[] GetDestinationNames()
    {
        var count = cupsGetDests(out var dests);
        try
        {
            var size = Marshal.SizeOf<CupsDest>();
            return Enumerable.Range(0, count)
                .Select(i => Marshal.PtrToStructure<CupsDest>(dests + i * size))
                .Where(d => d.Instance == IntPtr.Zero)
                .Select(d => Marshal.PtrToStringAnsi(d.Name)!)
                .Distinct()
                .ToArray();
        }
        finally
        {
            cupsFreeDests(count, dests);
        }
    }

    /// <summary>The pending, held, processing and stopped jobs of every user on one destination.</summary>
    internal static PrintSystemJobInfo[] GetActiveJobs(string destination)
    {
        var count = cupsGetJobs(out var jobs, destination, myjobs: 0, whichjobs: 0);
        if (count < 0)
        {
            throw new InvalidOperationException($"CUPS could not list the jobs of '{destination}': {LastError()}");
        }

        try
        {
            var size = Marshal.SizeOf<CupsJob>();
            return Enumerable.Range(0, count)
                .Select(i => Marshal.PtrToStructure<CupsJob>(jobs + i * size))
                .Select(j => new PrintSystemJobInfo(
                    j.Id,
                    Marshal.PtrToStringAnsi(j.Dest) ?? destination,
                    Marshal.PtrToStringAnsi(j.Title),
                    j.State,
                    DateTimeOffset.FromUnixTimeSeconds(j.CreationTime).UtcDateTime))
                .ToArray();
        }
        finally
        {
            cupsFreeJobs(count, jobs);
        }
    }

    internal static void CancelJob(string destination, int id)
    {
        if (cupsCancelJob(destination, id) != 1)
        {
            throw new InvalidOperationException($"CUPS could not cancel job {id} on '{destination}': {LastError()}");
        }
    }

    private static string? LastError() => Marshal.PtrToStringAnsi(cupsLastErrorString());

    [DllImport(Library)]
    private static extern int cupsGetDests(out IntPtr dests);

    [DllImport(Library)]
    private static extern void cupsFreeDests(int numDests, IntPtr dests);

    [DllImport(Library)]
    private static extern int cupsGetJobs(out IntPtr jobs, string? name, int myjobs, int whichjobs);

    [DllImport(Library)]
    private static extern void cupsFreeJobs(int numJobs, IntPtr jobs);

    [DllImport(Library)]
    private static extern int cupsCancelJob(string name, int jobId);

    [DllImport(Library)]
    private static extern IntPtr cupsLastErrorString();
}
