/*
 * Wraps system UTC time and Task.Delay behind IClock so callers can substitute time.
 */
using Norlalor.LabelPrinter.Contracts.Clients;

namespace Norlalor.LabelPrinterDesktop.Core.Common;

public class Clock: IClock
{
    public DateTime UtcNow => DateTime.UtcNow;

    public Task Delay(TimeSpan duration)
    {
        return Task.Delay(duration);
    }
}
