/*
 * Supplies UTC time and the awaitable delays the auth polling loops wait on.
 */
namespace Norlalor.LabelPrinterDesktop.Core.Common;

public interface IClock
{
    DateTime UtcNow { get; }
    Task Delay(TimeSpan duration);
}
