/*
 * Access-profile event for one received advertisement: the sender's address as a 64-bit number,
 * the packet type and the signal strength.
 */
namespace IXNOLIO.AMA.DongleTransport.HCI.Event
{
    class ScanResponseEvent : HciEvent
    {
        public ulong BluetoothAddress { get; set; }

        public AdvPacketType PacketType { get; set; }

        public short Rssi { get; set; }

        public override CommandClass GetCommandClass()
        {
            return CommandClass.GenericAccessProfile;
        }
    }
}
