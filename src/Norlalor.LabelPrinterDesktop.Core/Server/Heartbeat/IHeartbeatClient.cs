/*
 * Declares one cancellable asynchronous operation for sending a heartbeat.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Norlalor.LabelPrinterDesktop.Core.Server.Heartbeat
{
    public interface IHeartbeatClient
    {
        Task SendHeartbeat(CancellationToken ct);
    }
}
