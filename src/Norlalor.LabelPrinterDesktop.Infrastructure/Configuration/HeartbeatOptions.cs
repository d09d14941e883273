/*
 * Holds the heartbeat interval, which stays sixty seconds when configuration omits it.
 */
namespace Norlalor.LabelPrinterDesktop.Infrastructure.Configuration;

public class HeartbeatOptions
{
    public TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(60);
}
