/*
 * Keep-alive advertisement type; all UUID and address parsing happens in the base constructor.
 */
using IXNOLIO.AMA.Transport.Advertisements;
using Windows.Devices.Bluetooth.Advertisement;

namespace IXNOLIO.AMA.NativeTransport.Advertisements
{
	public class KeepAliveAdvertisement : AmaAdvertisement
	{
		public KeepAliveAdvertisement(BluetoothLEAdvertisementReceivedEventArgs bleArgs) : base(bleArgs)
		{
		}
	}
}
