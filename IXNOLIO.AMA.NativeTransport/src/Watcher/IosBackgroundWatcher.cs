/*
 * Watches for advertisements that carry manufacturer data with company id 76 and passes on only
 * those that list no service UUIDs. Each one that passes is wrapped as an
 * IosBackgroundAdvertisement.
 */
using AmaUtils;
using IXNOLIO.AMA.NativeTransport.Advertisements;
using Windows.Devices.Bluetooth.Advertisement;

namespace IXNOLIO.AMA.NativeTransport.Watcher
{
    [ExcludeFromCoverage]
    internal class IosBackgroundWatcher : AdvertisementWatcher
    {
        #region Overrides of AdvertisementWatcher

        protected override void ConfigureWatcher()
        {
            // Only CompanyId is set, and no data bytes are added to the filter entry.
            var iosManufacturerData = new BluetoothLEManufacturerData {CompanyId = 76};
            Watcher.AdvertisementFilter.Advertisement.ManufacturerData.Add(iosManufacturerData);
        }

        protected override bool Filter(BluetoothLEAdvertisementReceivedEventArgs args)
        {
            return args.Advertisement.ServiceUuids.Count == 0; // AMA will never advertise without a service uuid
        }

        protected override AmaAdvertisement CreateAdvertisement(BluetoothLEAdvertisementReceivedEventArgs bleAdvertisement)
        {
            // Never null, so every advertisement that passes Filter reaches the handler check.
            return new IosBackgroundAdvertisement(bleAdvertisement);
        }

        #endregion Overrides of AdvertisementWatcher
    }
}
