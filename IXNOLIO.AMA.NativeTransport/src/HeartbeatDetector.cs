/*
 * Watches the Bluetooth LE advertisements of one connected device through two watchers that share
 * a single ChainHandler. StartDetectingHeartbeat builds that chain from a KeepAliveHandler and an
 * IosBackgroundHandler, hands it to the IosBackgroundWatcher and the KeepAliveWatcher, and starts
 * both. StopDetectingHeartbeat unhooks the handlers' events and stops both watchers. The
 * keep-alive watcher calls StopDetectingHeartbeat itself when its radio becomes unavailable. The
 * IosBackgroundHandler can switch its watcher between active and passive scanning through
 * IosAdvertisementChanged.
 */
using System;
using System.Threading;
using Windows.Devices.Bluetooth.Advertisement;
using IXNOLIO.AMA.NativeTransport.Handler;
using IXNOLIO.AMA.NativeTransport.Watcher;
using IXNOLIO.AMA.Transport;
using IXNOLIO.AMA.Transport.Connection;
using AmaUtils;
using NLog;

namespace IXNOLIO.AMA.NativeTransport
{
    public class HeartbeatDetector : IHeartbeatDetector
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static, so startups of all HeartbeatDetector instances run one at a time, not just those
        /// of this instance; the per-instance alive flag then rejects a second start of the same
        /// instance.
        /// </summary>
        private static readonly SemaphoreSlim StartupAccessSemaphore = new SemaphoreSlim(1, 1);

        private readonly IosBackgroundWatcher iosBackgroundWatcher;
        private readonly KeepAliveWatcher keepAliveWatcher;
        private KeepAliveHandler keepAliveHandler;
        private IosBackgroundHandler iosBackgroundHandler;

        private bool alive;

        public HeartbeatDetector()
        {
            iosBackgroundWatcher = new IosBackgroundWatcher();
            keepAliveWatcher = new KeepAliveWatcher();
        }

        public TransportDelegates.ConnectionLostDelegate ConnectionLost { get; set; }
        public TransportDelegates.ConnectionReEstablishedDelegate ConnectionReEstablished { get; set; }

        public TransportDelegates.RssiValueDelegate RssiChanged { get; set; }

        public async void StartDetectingHeartbeat(IConnection device)
        {
            await StartupAccessSemaphore.WaitAsync();
            try
            {
                if (alive)
                {
                    Log.Info("Heartbeat detection already running.");
                    return;
                }

                Log.Info($"Starting heartbeat detection for [{device.DeviceId}]");

                var chainHandler = new ChainHandler();

                keepAliveHandler = new KeepAliveHandler(device);
                // Subscribes the delegate that RssiChanged holds right now, so set RssiChanged
                // before starting. Leave it unchanged until StopDetectingHeartbeat, because the
                // removal there needs the same delegate value.
                keepAliveHandler.RssiChanged += RssiChanged;
                chainHandler.AddHandler(keepAliveHandler);

                iosBackgroundHandler = new IosBackgroundHandler(device);
                iosBackgroundHandler.RssiChanged += RssiChanged;
                iosBackgroundHandler.AdvertismentChanged += IosAdvertisementChanged;
                chainHandler.AddHandler(iosBackgroundHandler);

                iosBackgroundWatcher.Handler = chainHandler;
                device.Touch();
                iosBackgroundWatcher.Start();

                keepAliveWatcher.Handler = chainHandler;
                // A radio-unavailable stop of the keep-alive watcher therefore tears down both
                // watchers.
                keepAliveWatcher.TransportDisabled += StopDetectingHeartbeat;
                keepAliveWatcher.Start();

                alive = true;

                Log.Info("Heartbeat detection started");
            }
            finally
            {
                StartupAccessSemaphore.Release();
            }
        }

        /// <summary>
        /// Works even before any start, because the handler fields are null-checked and both
        /// watchers exist from the constructor. It resets alive, so a later StartDetectingHeartbeat
        /// builds fresh handlers.
        /// </summary>
        public void StopDetectingHeartbeat()
        {
            Log.Info("Stopping heartbeat detection.");

            if (iosBackgroundHandler != null)
            {
                iosBackgroundHandler.RssiChanged -= RssiChanged;
                iosBackgroundHandler.AdvertismentChanged -= IosAdvertisementChanged;
            }

            iosBackgroundWatcher.Handler = null;
            iosBackgroundWatcher.Stop();

            if (keepAliveHandler != null)
            {
                keepAliveHandler.RssiChanged -= RssiChanged;
            }

            keepAliveWatcher.Handler = null;
            keepAliveWatcher.TransportDisabled -= StopDetectingHeartbeat;
            keepAliveWatcher.Stop();

            alive = false;

            Log.Info("Heartbeat detection stopped");
        }

        /// <summary>
        /// True selects Active scanning and false selects Passive. The watcher restarts only when
        /// the mode actually changes. Stop comes first because Start returns early on a running
        /// watcher and copies ScanningMode to the native watcher only when it starts.
        /// </summary>
        private void IosAdvertisementChanged(bool background)
        {
            var newMode = background ? BluetoothLEScanningMode.Active : BluetoothLEScanningMode.Passive;
            if (iosBackgroundWatcher.ScanningMode != newMode)
            {
                iosBackgroundWatcher.Stop();
                iosBackgroundWatcher.ScanningMode = newMode;
                iosBackgroundWatcher.Start();
            }
        }
    }
}
