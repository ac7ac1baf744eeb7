/*
 * Keeps the Bluetooth stack's on/off state in a single static property.
 */
using Windows.Devices.Radios;

namespace IXNOLIO.AMA.NativeTransport.Connection
{
    public enum BtStackState
    {
        On,
        Off
    }

    public class BtStackStateHolder
    {
        public static BtStackState State { get; set; }
    }
}
