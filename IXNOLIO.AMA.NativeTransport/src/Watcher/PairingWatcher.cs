/*
 * Watches for advertisements that contain the start of this system's UUID. Every one the native
 * filter lets through is wrapped as a PairingAdvertisement.
 */
using AmaUtils;
using IXNOLIO.AMA.NativeTransport.Advertisements;
using IXNOLIO.AMA.Transport.Connection;
using Windows.Devices.Bluetooth.Advertisement;
using NLog;

namespace IXNOLIO.AMA.NativeTransport.Watcher
{
    [ExcludeFromCoverage]
    internal class PairingWatcher : AdvertisementWatcher
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        #region Overrides of AdvertisementWatcher

        protected override void ConfigureWatcher()
        {
            // The N format has no dashes, and only its first 20 characters form the pattern, so
            // the remaining characters of the UUID play no part in matching.
            var pattern = SystemConfiguration.GetInstance().SystemUuid.ToString("N").Substring(0,20);
            Log.Debug($"Watching for '{pattern}'");
            WatchFor(pattern, 7, 6);
        }
        protected override bool Filter(BluetoothLEAdvertisementReceivedEventArgs args)
        {
            // Always true, so matching rests on the byte pattern alone.
            return true;
        }

        protected override AmaAdvertisement CreateAdvertisement(BluetoothLEAdvertisementReceivedEventArgs bleAdvertisement)
        {
            return new PairingAdvertisement(bleAdvertisement);
        }

        #endregion Overrides of AdvertisementWatcher
    }
}
