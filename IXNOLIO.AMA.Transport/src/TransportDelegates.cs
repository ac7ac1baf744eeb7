/*
 * Groups the callback signatures the transport interfaces use; only the detection and pairing
 * handlers return a Task so they can be awaited, and the rest are void.
 */
using System.Threading.Tasks;
using IXNOLIO.AMA.Transport.Connection;

namespace IXNOLIO.AMA.Transport
{
    public class TransportDelegates
    {
        public delegate void TransportDisabledDelegate();

        public delegate Task AmaServiceProviderDetectedDelegate(IConnection device);

        public delegate Task PairingRequestedDelegate(IConnection device);

        public delegate void RssiValueDelegate(short rssi);

        public delegate void ConnectionLostDelegate();

        public delegate void ConnectionReEstablishedDelegate();

        public delegate void TransportDesasterDelegate();
    }
}
