/*
 * Watches for advertisements that contain the scan GUID and wraps each one the native filter
 * passes as a ScanAdvertisement. TargetDetector starts and stops it through MakeVisible and
 * MakeInvisible.
 */
using System;
using AmaUtils;
using AmaUtils.BLE;
using IXNOLIO.AMA.NativeTransport.Advertisements;
using NLog;
using Windows.Devices.Bluetooth.Advertisement;

namespace IXNOLIO.AMA.NativeTransport.Watcher
{
    [ExcludeFromCoverage]
    internal class ScanWatcher : AdvertisementWatcher
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        #region Overrides of AdvertisementWatcher

        protected override void ConfigureWatcher()
        {
            // Dashes are stripped the same way as for the keep-alive pattern, and the pattern is
            // matched with the same data type and offset.
            var pattern = GuidService.GetInstance().ScanGuidAsString().Replace("-", string.Empty);
            Log.Debug($"Watching for '{pattern}'");
            WatchFor(pattern, 7, 6);
        }
        protected override bool Filter(BluetoothLEAdvertisementReceivedEventArgs args)
        {
            // Always true, so the byte pattern alone decides.
            return true;
        }

        protected override AmaAdvertisement CreateAdvertisement(BluetoothLEAdvertisementReceivedEventArgs bleAdvertisement)
        {
            return new ScanAdvertisement(bleAdvertisement);
        }

        #endregion Overrides of AdvertisementWatcher
    }
}
