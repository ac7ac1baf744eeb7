/*
 * Extends the base advertisement by joining every data section's type byte and payload into one
 * byte array, which is kept as a hex string in OverflowData.
 */
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using AmaUtils;
using IXNOLIO.AMA.Transport.Advertisements;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Storage.Streams;

namespace IXNOLIO.AMA.NativeTransport.Advertisements
{
    public class IosBackgroundAdvertisement : AmaAdvertisement
    {
        public IosBackgroundAdvertisement(BluetoothLEAdvertisementReceivedEventArgs bleArgs) : base(bleArgs)
        {
            //Combines the data in all advertising and data sections in one byte array
            if (bleArgs?.Advertisement == null)
            {
                // Without an advertisement, OverflowData stays null.
                return;
            }
            var advData = new byte[0];
            foreach (var section in bleArgs.Advertisement.DataSections)
            {
                // Each section contributes its type byte followed by its data, so a section of
                // type 0xFF with bytes 01 02 adds the bytes FF, 01, 02.
                advData = advData.Concat(new byte[]{section.DataType}).ToArray();
                if (section.Data != null)
                {
                    advData = advData.Concat(section.Data.ToArray()).ToArray();
                }
            }
            OverflowData = advData.ToHex();
        }

        public string OverflowData { get; set; }
    }
}
