/*
 * Encodes an attribute-client request with message id 0x03 over one connection and an inclusive
 * attribute handle range, defaulting to the full range 0x0001 to 0xFFFF.
 */
namespace IXNOLIO.AMA.DongleTransport.HCI.Command
{
    /// <summary>
    /// 3.4.7.3 Find Information Request
    /// </summary>
    class FindInformation : HciCommand
    {
        public uint ConnectionHandle { get; set; }
        public ushort FirstAttributeHandle { get; set; } = 0x0001;
        public ushort LastAttributeHandle { get; set; } = 0xFFFF;

        protected override CommandClass GetCommandClassId()
        {
            return CommandClass.AttributeClient;
        }

        protected override byte GetDataLength()
        {
            return 5;
        }

        protected override byte GetMessageId()
        {
            return 0x03;
        }

        protected override void FillPacket(ref byte[] packet, ref int index)
        {
            // The connection handle takes one byte, its low byte. Each attribute handle follows
            // low byte first, so 0xFFFF writes 0xFF, 0xFF and 0x0001 writes 0x01, 0x00.
            packet[index++] = GetByteFromBitValue(ConnectionHandle, 0);
            packet[index++] = GetByteFromBitValue(FirstAttributeHandle, 0);
            packet[index++] = GetByteFromBitValue(FirstAttributeHandle, 1);
            packet[index++] = GetByteFromBitValue(LastAttributeHandle, 0);
            packet[index++] = GetByteFromBitValue(LastAttributeHandle, 1);
        }
    }
}
