using IXNOLIO.AMA.DongleTransport.Advertisements;
using IXNOLIO.AMA.DongleTransport.Connection;
using IXNOLIO.AMA.Transport.Advertisements;
using IXNOLIO.AMA.Transport.Cache;
using IXNOLIO.AMA.Transport.Connection;
using static IXNOLIO.AMA.Transport.TransportDelegates;
using System;
using System.Threading.Tasks;
using NLog;

namespace IXNOLIO.AMA.DongleTransport.Handler
{
    class ScanHandler : IAdvertisementHandler
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private readonly ISessionCache sessionCache;

        public ScanHandler(ISessionCache sessionCache)
        {
            this.sessionCache = sessionCache;
        }

        public AmaServiceProviderDetectedDelegate ServiceDeviceDetected { get; set; }

        public async Task HandleAsync(IAmaAdvertisement advertisement)
        {
            // Known devices only get their address list updated, and no event is raised for them.
            if (sessionCache.IsDeviceInCache(advertisement.DeviceId))
            {
                // This assumes Get returns a connection for any id that IsDeviceInCache reported.
                ScanFromCachedDevice(advertisement);
            }
            else
            {
                await ScanFromUnknownDevice(advertisement);
            }
        }

        public bool Supports(IAmaAdvertisement advertisement)
        {
            return ((AmaAdvertisement)advertisement).IsAmaScanAdvertisement();
        }

        /// <summary>
        /// id bereits bekannt. Falls BT-Adresse neu, ist es eine Zusage von einem bereits zugesagten Gerät (z.B. SaveState-Intercept, wenn in A10 auf dem NAP und dann Home;
        /// da geht LeAP auf disconnect im SaveState)
        /// </summary>
        /// <param name="advertisement"></param>
        private void ScanFromCachedDevice(IAmaAdvertisement advertisement)
        {
            IConnection c = sessionCache.Get(advertisement.DeviceId);
            // A new address is added next to the existing ones, not in their place.
            if (!c.HasBluetoothAddress(advertisement.BluetoothAddress))
            {
                Log.Info($"New BT address for {advertisement.DeviceId} recorded: {advertisement.BluetoothAddress}");
                c.AddBluetoothAddress(advertisement.BluetoothAddress);
            }

        }

        /// <summary>
        /// Advertisement von neuem (unbekanntem) Gerät (Rücksendung an das empfangende Gerät erfolgt auch in AmaTransport-Basisklasse bei jedem service provider announcement.
        /// Prüfung auf bereits verbundene Geräte.
        /// </summary>
        /// <param name="advertisement"></param>
        private async Task ScanFromUnknownDevice(IAmaAdvertisement advertisement)
        {
            // The session is cached before the event fires, so a second advertisement for the same
            // device takes the cached path.
            var c = new HciConnection
            {
                DeviceId = advertisement.DeviceId
            };
            c.AddBluetoothAddress(advertisement.BluetoothAddress);
            sessionCache.AddSession(c);

            // Without a subscriber the device is still cached but nobody is told about it.
            if (ServiceDeviceDetected != null)
            {
                Log.Debug("New service providing device detected!");
                await ServiceDeviceDetected(c);
            }
        }
    }
}
