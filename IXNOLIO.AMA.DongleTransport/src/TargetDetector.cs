/*
 * Controls dongle scanning for new devices by swapping which advertisement handler chain is
 * attached to the shared dispatcher. Start attaches a chain with only the pairing handler,
 * MakeVisible attaches pairing then scan handling, and Stop detaches the chain and ends the dongle
 * procedure. Start and MakeVisible call Stop first, so at most one chain is attached at a time.
 * The serial service is opened on construction and stopped in the finalizer.
 */
using System.Threading;
using System.Threading.Tasks;
using IXNOLIO.AMA.DongleTransport.Advertisements;
using IXNOLIO.AMA.DongleTransport.ComPort;
using IXNOLIO.AMA.DongleTransport.HCI.Command;
using IXNOLIO.AMA.DongleTransport.HCI.Event;
using IXNOLIO.AMA.DongleTransport.Handler;
using IXNOLIO.AMA.Transport;
using IXNOLIO.AMA.Transport.Advertisements;
using IXNOLIO.AMA.Transport.Cache;
using static IXNOLIO.AMA.Transport.TransportDelegates;
using AmaUtils;
using NLog;

namespace IXNOLIO.AMA.DongleTransport
{
    public class TargetDetector : ITargetDetector
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private ChainHandler advertisementHandlers;
        public AmaServiceProviderDetectedDelegate ServiceProviderDetected { get; set; }
        public PairingRequestedDelegate PairingRequested { get; set; }
        private System.Timers.Timer AdvertisementTimeout { get; set; }

        public TargetDetector(string portName)
        {
            // The interval is 30 * 1000 ms = 30 s and the timer fires once; its Elapsed handler
            // re-runs Start through Restart.
            AdvertisementTimeout = new System.Timers.Timer(30 * 1000) { AutoReset = false };
            AdvertisementTimeout.Elapsed += (e, a) => Restart();
            ComDataService.Port = portName;
            ComDataService.Start();
        }

        /// <summary>
        /// Runs on the finalizer thread at a time the GC chooses, and sends EndProcedure only when
        /// the service is still running.
        /// </summary>
        ~TargetDetector()
        {
            if (ComDataService.IsStarted)
            {
                ComDataService.SendCommand(new EndProcedure());
                ComDataService.Stop();
            }
        }

        /// <summary>
        /// Stop followed by Start replaces any visible chain with the pairing-only one, which drops
        /// scan handling.
        /// </summary>
        public void MakeInvisible()
        {
            Log.Debug("Make myself invisible...");
            Stop();
            Start();
        }

        /// <summary>
        /// Make it visible means that only Confirm pairing connections are possible using Scanning
        /// </summary>
        public void MakeVisible()
        {
            Log.Debug("Make myself visible...");
            Stop();

            // Handlers are built fresh on each call, so the delegate properties are read now and
            // later assignments apply from the next call. A new session cache is also created each
            // time.
            advertisementHandlers = new ChainHandler();

            var pairingHandler = new PairingHandler();
            pairingHandler.PairingRequested += PairingRequested;
            advertisementHandlers.AddHandler(pairingHandler);

            var scanHandler = new ScanHandler(new AmaSessionCache());
            scanHandler.ServiceDeviceDetected += ServiceProviderDetected;
            advertisementHandlers.AddHandler(scanHandler);

            EventDispatcher.GetInstance().AdvertisementReceived += advertisementHandlers.HandleAsync;
            // Unlike Start, this path skips the login check and starts the service again before
            // Discover.
            ComDataService.Start();
            System.Threading.Thread.Sleep(100);
            ComDataService.SendCommand(new Discover());
        }

        public void Restart()
        {
            Log.Info("Restarting TargetDetector...");
            // Start calls Stop itself, so the old chain is detached before the new one is
            // attached.
            Start();
            Log.Info("TargetDetector restarted.");
        }

        /// <summary>
        /// Take in account only advertisements from service/old device (with UUID)
        /// </summary>
        public void Start()
        {
            // Returns before Stop, so whatever chain and scan were active stay active during a
            // login.
            if (LoginStateHolder.LoginIn())
            {
                Log.Debug("Currently processing a login => won't scan for new devices.");
                return;
            }

            Stop();

            advertisementHandlers = new ChainHandler();
            var pairingHandler = new PairingHandler();
            pairingHandler.PairingRequested += PairingRequested;
            advertisementHandlers.AddHandler(pairingHandler);

            EventDispatcher.GetInstance().AdvertisementReceived += advertisementHandlers.HandleAsync;
            Log.Debug("Start scanning");
            System.Threading.Thread.Sleep(100);
            ComDataService.SendCommand(new Discover());
        }

        public void Stop()
        {
            AdvertisementTimeout.Stop();
            Log.Debug("Stop scanning"); 
            // Null when nothing is attached, such as before the first Start or after an earlier
            // Stop.
            if (advertisementHandlers != null)
            {
                EventDispatcher.GetInstance().AdvertisementReceived -= advertisementHandlers.HandleAsync;
                advertisementHandlers = null;
            }

            // Sent even when nothing was running, for example on the first call from Start.
            ComDataService.SendCommand(new EndProcedure());
        }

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
