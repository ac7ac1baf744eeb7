/*
 * Supplies the transport's target and heartbeat detectors and restarts the transport
 * asynchronously.
 */
using IXNOLIO.AMA.Transport;
using System.Threading.Tasks;

namespace IXNOLIO.AMA.DeviceService
{
    interface ITransportFactory
    {
        ITargetDetector GetTargetDetector();
        IHeartbeatDetector GetHeartbeatDetector();
        Task RestartTransportAsync();
    }
}
