using System.Threading.Tasks;
using IXNOLIO.AMA.NativeTransport.Advertisements;
using IXNOLIO.AMA.NativeTransport.Connection;
using IXNOLIO.AMA.Transport.Connection;
using IXNOLIO.AMA.Transport.Cache;
using static IXNOLIO.AMA.Transport.TransportDelegates;
using NLog;

namespace IXNOLIO.AMA.NativeTransport.Handler
{
    /// <inheritdoc />
    public class ScanHandler : IAdvertisementHandler
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        
        private readonly ISessionCache sessionCache;

        /// <summary>
        /// Create an instance of the ScanHandler, an Advertisement handler suitable for scanning Advertisements.
        /// <see cref="BleScanner"/>
        /// </summary>
        /// <param name="sessionCache">Cache to use for storing and retrieving <see cref="IConnection"/>'s</param>
        public ScanHandler(ISessionCache sessionCache)
        {
            this.sessionCache = sessionCache;
        }

        /// <summary>
        /// Call-back to inform about possible service providers
        /// <see cref="IConnection"/>
        /// </summary>
        public AmaServiceProviderDetectedDelegate ServiceDeviceDetected { get; set; }

        /// <summary>
        /// Checks if the device can be resolved by it's ID. In case the Device is already resolvable and the device
        /// still claims to use the same BT-Address it's not signaled as a service provider to <see cref="ServiceDeviceDetected"/>
        /// 
        /// <para>
        /// In case we have a device ready with a new BT-Address it's stored for future references. The new BT-Address is
        /// not signaled by-itself.
        /// </para>
        /// 
        /// <para>
        /// In case the device isn't known already a new Bluetooth connection is crafted and added to the internal cache
        /// of known devices and signaled to <see cref="ServiceDeviceDetected"/>. 
        /// </para>
        /// </summary>
        /// <param name="advertisement">AMA service provider Device Advertisement</param>
        public async Task HandleAsync(AmaAdvertisement advertisement)
        {
            // The cache is keyed by DeviceId, not by address, so a known device with a changed
            // address goes to the cached path and is never signaled again.
            if (sessionCache.IsDeviceInCache(advertisement.DeviceId))
            {
                ScanFromCachedDevice(advertisement);
            }
            else
            {
                await ScanFromUnknownDevice(advertisement);
            }
        }

        /// <summary>
        /// Signals to supports matching the Advertisement type <see cref="ScanAdvertisement"/>,
        /// the <see cref="AmaAdvertisement.DeviceId"/> property is not used to filter this Advertisement type.
        /// </summary>
        /// <param name="advertisement">Advertisement candidate to decide it claims to be able to process it</param>
        public bool Supports(AmaAdvertisement advertisement)
        {
            return advertisement is ScanAdvertisement;
        }

        /// <summary>
        /// Resolves the device using it's ID and stores a new Bluetooth Address if the currently known address differs
        /// from the address signaled in the Advertisement.
        /// </summary>
        private void ScanFromCachedDevice(AmaAdvertisement advertisement)
        {
            var deviceFromCache = sessionCache.Get(advertisement.DeviceId);

            // An already stored address returns early, so repeated scans of the same device cause
            // no logging or cache writes.
            if (deviceFromCache.HasBluetoothAddress(advertisement.BluetoothAddress))
            {
                return;
            }

            Log.Debug($"New BT address for { advertisement.DeviceId} recorded: {advertisement.BluetoothAddress}");
            // Adds to the cached connection object itself, so holders of that same connection see
            // the new address.
            deviceFromCache.AddBluetoothAddress(advertisement.BluetoothAddress);
        }

        /// <summary>
        /// Crafts a Bluetooth connection from a AMA device Advertisement and signals this possible service provider
        /// to <see cref="ServiceDeviceDetected"/>
        /// </summary>
        private async Task ScanFromUnknownDevice(AmaAdvertisement advertisement)
        {
            var newConnection = new BleConnection
            {
                DeviceId = advertisement.DeviceId
            };
            newConnection.AddBluetoothAddress(advertisement.BluetoothAddress);

            // Added before the callback, so a later advertisement from the same device takes the
            // cached path even while the callback is still awaited.
            sessionCache.AddSession(newConnection);

            // Without a subscriber the device is still cached, so it will not be signaled later
            // when one subscribes.
            if (ServiceDeviceDetected != null)
            {
                await ServiceDeviceDetected(newConnection);
            }
        }
    }
}
