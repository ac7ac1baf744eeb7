/*
 * Encodes an attribute-client write with message id 0x05: a connection handle byte, the attribute
 * handle little-endian, a value length byte, then the value.
 */
using System.Text;

namespace IXNOLIO.AMA.DongleTransport.HCI.Command
{
    /// <summary>
    /// 3.4.4.5 Write Request
    /// </summary>
    class WriteAttribute : HciCommand
    {

        public uint ConnectionHandle { get; set; }

        public ushort AttributeHandle { get; set; }
        public string Value { get; set; } = "00";

        public byte[] Valuebytes { get; set; } = new byte[0];

        protected override CommandClass GetCommandClassId()
        {
            return CommandClass.AttributeClient;
        }

        protected override byte GetDataLength()
        {
            // An empty Valuebytes is replaced by Value encoded as UTF-16 little-endian; the
            // default "00" becomes 4 bytes, so the data length is 8.
            if (Valuebytes.Length == 0)
            {
                Valuebytes = System.Text.Encoding.Unicode.GetBytes(Value);
            }
            // The length is a byte, so the value must stay at or under 251 bytes.
            return (byte)(4 + Valuebytes.Length);
        }

        protected override byte GetMessageId()
        {
            return 0x05;
        }

        protected override void FillPacket(ref byte[] packet, ref int index)
        {
            packet[index++] = GetByteFromBitValue(ConnectionHandle, 0);
            packet[index++] = GetByteFromBitValue(AttributeHandle, 0);
            packet[index++] = GetByteFromBitValue(AttributeHandle, 1);
            // Normally GetDataLength has already filled this, and the step repeats the same
            // conversion.
            if (Valuebytes.Length == 0)
            {
                Valuebytes = System.Text.Encoding.Unicode.GetBytes(Value);
            }
            packet[index++] = (byte)Valuebytes.Length;
            LoadDatabytes(ref packet, ref index, Valuebytes);

        }
    }
}
