using System.Configuration;
using System.Threading.Tasks;
using IXNOLIO.AMA.DeviceService;
using IXNOLIO.AMA.DongleTransport.ComPort;
using IXNOLIO.AMA.NativeTransport.GATT;
using NLog;

namespace IXNOLIO.AMA.Transport
{
    /// <summary>
    /// Creates the one target detector and heartbeat detector of the transport chosen by the
    /// appSetting "Transport" (native, dongle or tcp). Without it the native Bluetooth LE stack is
    /// taken when it is there, else a dongle when one answers on a COM port.
    /// </summary>
    internal class TransportFactory : ITransportFactory
    {
        private const string Native = "native";
        private const string Dongle = "dongle";
        private const string Tcp = "tcp";

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private static readonly TransportFactory Instance = new TransportFactory(ConfigurationManager.AppSettings["Transport"]);

        private readonly object syncRoot = new object();
        private string transport;
        private bool created;
        private ITargetDetector targetDetector;
        private IHeartbeatDetector heartbeatDetector;

        internal TransportFactory(string transport)
        {
            this.transport = transport;
        }

        public static ITransportFactory GetInstance()
        {
            return Instance;
        }

        /// <summary>
        /// Null when no transport can be started.
        /// </summary>
        public ITargetDetector GetTargetDetector()
        {
            CreateDetectors();
            return targetDetector;
        }

        public IHeartbeatDetector GetHeartbeatDetector()
        {
            CreateDetectors();
            return heartbeatDetector;
        }

        /// <summary>
        /// Turns the Bluetooth radio off and on for the native transport; the other transports
        /// restart their target detector.
        /// </summary>
        public async Task RestartTransportAsync()
        {
            CreateDetectors();
            Log.Info($"Restarting transport '{transport}'...");
            if (transport == Native)
            {
                await BluetoothLeHelper.Context.RestartBluetoothAsync();
            }
            else
            {
                targetDetector?.Restart();
            }
        }

        private void CreateDetectors()
        {
            lock (syncRoot)
            {
                if (created)
                {
                    return;
                }

                created = true;
                string portName = null;
                if (string.IsNullOrEmpty(transport))
                {
                    transport = BluetoothLeHelper.IsBluetoothLESupported ? Native
                        : (portName = new PortDetector().DetectPortName()) != null ? Dongle : null;
                }

                Log.Info($"Using transport '{transport}'.");
                switch (transport)
                {
                    case Native:
                        targetDetector = new NativeTransport.TargetDetector();
                        heartbeatDetector = new NativeTransport.HeartbeatDetector();
                        break;
                    case Dongle:
                        portName = portName ?? new PortDetector().DetectPortName();
                        targetDetector = portName == null ? null : new DongleTransport.TargetDetector(portName);
                        heartbeatDetector = new DongleTransport.HeartbeatDetector();
                        break;
                    case Tcp:
                        targetDetector = new TcpTransport.TargetDetector();
                        heartbeatDetector = new TcpTransport.HeartbeatDetector();
                        break;
                    default:
                        Log.Error("No transport can be started.");
                        heartbeatDetector = new NativeTransport.HeartbeatDetector();
                        break;
                }
            }
        }
    }
}
