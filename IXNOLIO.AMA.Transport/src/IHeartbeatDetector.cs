/*
 * Contract for watching one connection's liveness: Start takes the device, and loss, recovery and
 * RSSI changes are reported through settable delegate properties.
 */
using IXNOLIO.AMA.Transport.Connection;

namespace IXNOLIO.AMA.Transport
{
    public interface IHeartbeatDetector
    {
        TransportDelegates.ConnectionLostDelegate ConnectionLost { get; set; }
        TransportDelegates.ConnectionReEstablishedDelegate ConnectionReEstablished { get; set; }
        TransportDelegates.RssiValueDelegate RssiChanged { get; set; }
        void StartDetectingHeartbeat(IConnection device);
        void StopDetectingHeartbeat();
    }
}
