/*
 * Declares the device id, Bluetooth address and signal strength an advertisement carries.
 */
namespace IXNOLIO.AMA.Transport.Advertisements
{
    public interface IAmaAdvertisement
    {
        string DeviceId { get; set; }

        ulong BluetoothAddress { get; set; }

        short Rssi { get; set; }
    }
}
