/*
 * Blocks the thread that calls StartDetectingHeartbeat and reports a fixed RSSI of -50 through
 * RssiChanged every three seconds, until StopDetectingHeartbeat sets the shared stopped flag.
 */
using System.Threading;
using IXNOLIO.AMA.Transport;
using IXNOLIO.AMA.Transport.Connection;
using NLog;

namespace TcpTransport
{
    public class HeartbeatDetector : IHeartbeatDetector
    {
        private static Logger Log = LogManager.GetCurrentClassLogger();

        private bool stopped;

        public TransportDelegates.ConnectionLostDelegate ConnectionLost { get; set; }
        public TransportDelegates.ConnectionReEstablishedDelegate ConnectionReEstablished { get; set; }
        public TransportDelegates.RssiValueDelegate RssiChanged { get; set; }

        public void StartDetectingHeartbeat(IConnection device)
        {
            Log.Debug("Starting...");
            stopped = false;
            // StopDetectingHeartbeat has to be called from another thread, and the loop only sees
            // the flag once its current three-second sleep ends.
            while (!stopped)
            {
                Thread.Sleep(3000);
                RssiChanged(-50);
            }
            Log.Debug("Stopped..");
        }

        public void StopDetectingHeartbeat()
        {
            Log.Debug("Stopping...");
            stopped = true;
        }
    }
}
