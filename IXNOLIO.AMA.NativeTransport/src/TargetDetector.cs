/*
 * Finds devices to pair with, restores a recent saved connection, and runs a scan watcher on
 * request. Start reads a connection file beside the assembly and raises PairingRequested for it.
 * It then wires a PairingWatcher to a ChainHandler holding a fresh PairingHandler. MakeVisible and
 * MakeInvisible start and stop a ScanWatcher whose ScanHandler reports service providers and uses
 * SessionCache. Stop tears all of this down and clears the cache, and Restart is Stop followed by
 * Start.
 */
using System;
using System.IO;
using System.Reflection;
using System.Timers;
using IXNOLIO.AMA.NativeTransport.Connection;
using IXNOLIO.AMA.NativeTransport.Handler;
using IXNOLIO.AMA.NativeTransport.Watcher;
using IXNOLIO.AMA.Transport;
using IXNOLIO.AMA.Transport.Cache;
using IXNOLIO.AMA.Transport.Connection;
using NLog;
using Timer = System.Timers.Timer;

namespace IXNOLIO.AMA.NativeTransport
{
    public class TargetDetector : ITargetDetector
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly ScanWatcher scanWatcher;
        private readonly PairingWatcher pairingWatcher;

        private readonly Timer bluetoothDesasterTimer;
        private PairingHandler pairingHandler;

        public ISessionCache SessionCache { get; } = new AmaSessionCache();

        public TransportDelegates.AmaServiceProviderDetectedDelegate ServiceProviderDetected { get; set; }
        public TransportDelegates.PairingRequestedDelegate PairingRequested { get; set; }

        public TargetDetector()
        {
            scanWatcher = new ScanWatcher();
            pairingWatcher = new PairingWatcher();
            // The interval is TIMEOUT_NO_ADVERTISEMENTS seconds converted to milliseconds: 40 *
            // 1000 = 40000. Each elapse runs a full Restart on a timer thread.
            bluetoothDesasterTimer = new Timer(Options.TIMEOUT_NO_ADVERTISEMENTS * 1000);
            bluetoothDesasterTimer.Elapsed += (o, args) => { Restart(); };
        }

        /// <summary>
        /// Starts the whole detector including invisibility mode.
        /// </summary>
        public void Start()
        {
            Log.Info("Starting TargetDetector...");

            var connectionToRestore = RestoreConnection(15000);
            if (connectionToRestore != null)
            {
                Log.Debug($"Connection to restore detected: {connectionToRestore.DeviceId}. Will try to connect.");
                // Invoked without a null check, so PairingRequested must be set before Start
                // whenever a recent saved connection exists.
                PairingRequested(connectionToRestore);
            }

            var handler = new ChainHandler();

            pairingHandler = new PairingHandler();
            pairingHandler.PairingRequested += PairingRequested;

            handler.AddHandler(pairingHandler);

            pairingWatcher.Handler = handler;
            pairingWatcher.Start();

            Log.Info("Started TargetDetector.");
        }

        public void Stop()
        {
            Log.Info("Stopping TargetDetector...");

            scanWatcher.Handler = null;
            scanWatcher.Stop();

            // Requires a prior Start, which is where pairingHandler is created.
            pairingHandler.PairingRequested -= PairingRequested;
            pairingWatcher.Handler = null;
            pairingWatcher.Stop();

            bluetoothDesasterTimer.Stop();

            // Also runs during Restart, so cached sessions do not survive a restart, and the scan
            // watcher stays stopped until MakeVisible is called again.
            SessionCache.Clear();

            Log.Info("Stopped TargetDetector.");
        }

        public void Restart()
        {
            Log.Info("Restarting TargetDetector...");

            Stop();
            Start();

            Log.Info("TargetDetector restarted");
        }

        public void MakeVisible()
        {
            // Each call builds a new ScanHandler over the shared SessionCache. If the watcher is
            // already running, Start returns early and only the handler is swapped.
            var handler = new ScanHandler(SessionCache);
            handler.ServiceDeviceDetected += ServiceProviderDetected;

            scanWatcher.Handler = handler;
            scanWatcher.Start();
        }

        public void MakeInvisible()
        {
            Log.Info("Making myself invisible...");
            scanWatcher.Handler = null;
            scanWatcher.Stop();
        }

        /// <summary>
        /// Returns null unless the file exists and was last accessed within validMilliseconds. With
        /// 15000, a file accessed 10 s ago is read and one accessed 20 s ago is not. The first line
        /// holds the device id and the second a decimal Bluetooth address. Convert.ToUInt64 throws
        /// on a non-numeric address, which ends Start before the file is deleted.
        /// </summary>
        private IConnection RestoreConnection(int validMilliseconds)
        {
            var currentPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var path = currentPath + @"\amaConnection.dat";

            var connection = default(IConnection);
            if (File.Exists(path))
            {
                var lastSeen = File.GetLastAccessTime(path);
                if (lastSeen > DateTime.Now.AddMilliseconds(-validMilliseconds))
                {
                    Log.Debug("Restoring connection...");
                    connection = new BleConnection();

                    using (var fileReader = new StreamReader(path))
                    {
                        var deviceId = fileReader.ReadLine();
                        Log.Trace($"Setting device of restored connection to '{deviceId}'");
                        connection.DeviceId = deviceId;

                        var bluetoothAddress = fileReader.ReadLine();
                        Log.Trace($"Adding last seen BT address of restored connection to '{bluetoothAddress}'");
                        connection.AddBluetoothAddress(Convert.ToUInt64(bluetoothAddress));

                        Log.Debug("Connection successfully restored.");
                    }
                }

                // Deleted whether or not it was recent enough, so a saved connection is offered at
                // most once.
                File.Delete(path);
            }

            return connection;
        }
    }
}
