/*
 * Scan advertisement type; identity, Bluetooth address and signal strength all come from the base
 * constructor.
 */
#region

using IXNOLIO.AMA.Transport.Advertisements;
using Windows.Devices.Bluetooth.Advertisement;

#endregion

namespace IXNOLIO.AMA.NativeTransport.Advertisements
{
	public class ScanAdvertisement : AmaAdvertisement
	{
		public ScanAdvertisement(BluetoothLEAdvertisementReceivedEventArgs bleArgs) : base(bleArgs)
		{
		}
	}
}
