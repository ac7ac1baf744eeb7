/*
 * Pairing advertisement type; the base constructor parses its UUIDs, address and signal strength.
 */
using IXNOLIO.AMA.Transport.Advertisements;
using Windows.Devices.Bluetooth.Advertisement;

namespace IXNOLIO.AMA.NativeTransport.Advertisements
{
	public class PairingAdvertisement : AmaAdvertisement
	{
		public PairingAdvertisement(BluetoothLEAdvertisementReceivedEventArgs bleArgs) : base(bleArgs)
		{
		}
	}
}
