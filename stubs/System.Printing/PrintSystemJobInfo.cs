// Stand-in for System.Printing.PrintSystemJobInfo: a CUPS job as read when its queue was listed.
namespace System.Printing;

public sealed class PrintSystemJobInfo
{
    private readonly string _destination;
    private readonly int _state;

    internal PrintSystemJobInfo(int jobIdentifier, string destination, string? name, int state, DateTime timeJobSubmitted)
    {
        JobIdentifier = jobIdentifier;
        _destination = destination;
        Name = name;
        _state = state;
        TimeJobSubmitted = timeJobSubmitted;
    }

    public int JobIdentifier { get; }

    /// <summary>The CUPS job title, which is the document name.</summary>
    public string? Name { get; }

    /// <summary>UTC.</summary>
    public DateTime TimeJobSubmitted { get; }

    public bool IsPrinted => _state == Cups.JobCompleted;

    public bool IsDeleting => _state == Cups.JobCanceled;

    /// <summary>Removes the job from its queue.</summary>
    public void Cancel() => Cups.CancelJob(_destination, JobIdentifier);
}
