/*
 * Watches a connected device through advertisements and restarts the whole scan when none arrive.
 * Start builds a handler chain on the shared dispatcher (keep-alive handler, then iOS-background
 * handler), switches the dongle to active scanning and discovery, and arms a one-shot 10 s timer.
 * Each advertisement that passes the AMA check restarts that timer. If the timer ever fires,
 * Restart tears everything down, waits 2 s and starts again.
 */
using System;
using System.Threading.Tasks;
using IXNOLIO.AMA.DongleTransport.Advertisements;
using IXNOLIO.AMA.DongleTransport.ComPort;
using IXNOLIO.AMA.DongleTransport.HCI.Command;
using IXNOLIO.AMA.DongleTransport.HCI.Event;
using IXNOLIO.AMA.DongleTransport.Handler;
using IXNOLIO.AMA.Transport;
using IXNOLIO.AMA.Transport.Advertisements;
using IXNOLIO.AMA.Transport.Connection;
using static IXNOLIO.AMA.Transport.TransportDelegates;
using NLog;

namespace IXNOLIO.AMA.DongleTransport
{
    public class HeartbeatDetector : IHeartbeatDetector
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private ChainHandler advertisementHandlers;
        public ConnectionLostDelegate ConnectionLost { get; set; }
        public ConnectionReEstablishedDelegate ConnectionReEstablished { get; set; }

        private KeepAliveHandler keepAliveHandler;
        private IosBackgroundHandler iosBackgroundHandler;
        public RssiValueDelegate RssiChanged { get; set; }

        /// <summary>
        /// Set to true on each start and sent as the Active flag of the scan parameters.
        /// </summary>
        private bool scanModeActive = false;

        private System.Timers.Timer AdvertisementTimeout { get; set; }

        public void StartDetectingHeartbeat(IConnection device)
        {
            // The interval is 100 * 100 ms = 10 s, and AutoReset false makes it fire once. Call
            // StopDetectingHeartbeat before starting again, because each start builds a new timer
            // and adds dispatcher subscriptions without removing earlier ones.
            AdvertisementTimeout = new System.Timers.Timer(100 * 100) { AutoReset = false };
            AdvertisementTimeout.Elapsed += (e, a) => Restart(device);

            EventDispatcher.GetInstance().AdvertisementReceived += HandleAsync;
            scanModeActive = true;
            Log.Info("Starting heartbeat detection for [" + device.DeviceId + "]");
            advertisementHandlers = new ChainHandler();
            keepAliveHandler = new KeepAliveHandler(device);
            // += copies the property's current invocation list, so a null RssiChanged adds nothing
            // here and later assignments to the property never reach this handler. Set the
            // callbacks before starting.
            keepAliveHandler.RssiChanged += RssiChanged;
            advertisementHandlers.AddHandler(keepAliveHandler);
            iosBackgroundHandler = new IosBackgroundHandler(device);
            iosBackgroundHandler.RssiChanged += RssiChanged;
            iosBackgroundHandler.ConnectionLost += ConnectionLost;
            iosBackgroundHandler.ConnectionReEstablished += ConnectionReEstablished;
            iosBackgroundHandler.AdvertismentChanged += IosAdvertisementChanged;
            advertisementHandlers.AddHandler(iosBackgroundHandler);
            EventDispatcher.GetInstance().AdvertisementReceived += advertisementHandlers.HandleAsync;
            if (!ComDataService.IsStarted)
            {
                ComDataService.Start();
            }
            System.Threading.Thread.Sleep(100);
            ComDataService.SendCommand(new SetScanParameters { Active = scanModeActive });
            ComDataService.SendCommand(new Discover());
            // Armed now as well, so a device that sends no advertisement at all restarts it too.
            AdvertisementTimeout.Start();

            Log.Info("Heartbeat detection started");
        }

        private async Task Restart(IConnection device)
        {
            Log.Info("Restarting HeartbeatDetector...");
            // Stop runs first so the old timer, dispatcher subscriptions and handler callbacks are
            // detached before Start adds new ones.
            StopDetectingHeartbeat();
            await Task.Delay(2000);
            StartDetectingHeartbeat(device);
            Log.Info("HeartbeatDetector restarted.");
        }

        public void StopDetectingHeartbeat()
        {
            Log.Info("Stopping heartbeat detection.");
            AdvertisementTimeout?.Stop();

            // Removing a handler that is not attached does nothing, so repeated Stop calls are
            // tolerated.
            EventDispatcher.GetInstance().AdvertisementReceived -= HandleAsync;

            if (iosBackgroundHandler != null)
            {
                // Delegate removal matches by value, so these callbacks are detached only if the
                // properties still hold what was attached at start.
                iosBackgroundHandler.ConnectionLost -= ConnectionLost;
                iosBackgroundHandler.ConnectionReEstablished -= ConnectionReEstablished;
                iosBackgroundHandler.RssiChanged -= RssiChanged;
                iosBackgroundHandler.AdvertismentChanged -= IosAdvertisementChanged;
            }

            if (keepAliveHandler != null)
            {
                keepAliveHandler.RssiChanged -= RssiChanged;
            }

            if (advertisementHandlers != null)
            {
                EventDispatcher.GetInstance().AdvertisementReceived -= advertisementHandlers.HandleAsync;
                advertisementHandlers = null;
            }

            Log.Info("Heartbeat detection stopped");
        }

        private void IosAdvertisementChanged(bool background)
        {
        }

        /// <summary>
        /// The cast throws if the dispatcher delivers anything other than AmaAdvertisement. Stop
        /// followed by Start resets the countdown, so the timer fires only after a full 10 s
        /// without an AMA advertisement.
        /// </summary>
        private Task HandleAsync(IAmaAdvertisement advertisement)
        {
            AmaAdvertisement adv = (AmaAdvertisement)advertisement;
            if (adv.IsAmaAdvertisement())
            { 
                    AdvertisementTimeout.Stop(); // Stop current timer
                    AdvertisementTimeout.Start(); // Restart timer
            }
            return null;
        }
    }
}
