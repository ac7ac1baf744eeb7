/*
 * Encodes a system-class command with message id 0x00 and one payload byte of 0x00, giving a
 * 5-byte packet with the header.
 */
namespace IXNOLIO.AMA.DongleTransport.HCI.Command
{
    class Reset : HciCommand
    {
        protected override CommandClass GetCommandClassId()
        {
            return CommandClass.System;
        }

        protected override byte GetDataLength()
        {
            return 1;
        }

        protected override byte GetMessageId()
        {
            return 0x00;
        }

        protected override void FillPacket(ref byte[] packet, ref int index)
        {
            packet[index++] = 0x00; //Boot in ACM mode!
        }
    }
}
