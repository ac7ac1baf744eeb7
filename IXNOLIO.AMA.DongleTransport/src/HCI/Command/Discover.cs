/*
 * Encodes a GAP request with message id 0x02 and a single payload byte, always 0x01; it has no
 * settable fields.
 */
namespace IXNOLIO.AMA.DongleTransport.HCI.Command
{
    class Discover : HciCommand
    {
        protected override CommandClass GetCommandClassId()
        {
            return CommandClass.GenericAccessProfile;
        }

        protected override byte GetDataLength()
        {
            return 1;
        }

        protected override byte GetMessageId()
        {
            return 0x02;
        }

        protected override void FillPacket(ref byte[] packet, ref int index)
        {
            packet[index++] = 0x01;
        }
    }
}
