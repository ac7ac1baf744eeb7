/*
 * Encodes an attribute-client write with message id 0x06, laid out exactly like WriteAttribute: a
 * connection handle byte, the attribute handle little-endian, a length byte, then the value.
 */
using AmaUtils;
using System.Text;

namespace IXNOLIO.AMA.DongleTransport.HCI.Command
{
    /// <summary>
    /// 3.4.5.1 Write Command
    /// </summary>
    class WriteCommand : HciCommand
    {

        public uint ConnectionHandle { get; set; }

        public ushort AttributeHandle { get; set; }
        public string Value { get; set; } = "00";

        /// <summary>
        /// Setting this directly overrides Value; if it is left empty, Value is used instead.
        /// </summary>
        public byte[] Valuebytes { get; set; } = new byte[0];

        protected override CommandClass GetCommandClassId()
        {
            return CommandClass.AttributeClient;
        }

        protected override byte GetDataLength()
        {
            // Falls back to Value encoded as UTF-16 little-endian when no bytes are set; for "AB"
            // that is 0x41, 0x00, 0x42, 0x00, giving a data length of 8.
            if (Valuebytes.Length == 0)
            {
                Valuebytes = System.Text.Encoding.Unicode.GetBytes(Value);
            }
            return (byte)(4 + Valuebytes.Length);
        }

        protected override byte GetMessageId()
        {
            return 0x06;
        }

        protected override void FillPacket(ref byte[] packet, ref int index)
        {
            packet[index++] = GetByteFromBitValue(ConnectionHandle, 0);
            packet[index++] = GetByteFromBitValue(AttributeHandle, 0);
            packet[index++] = GetByteFromBitValue(AttributeHandle, 1);
            if (Valuebytes.Length == 0)
            {
                Valuebytes = System.Text.Encoding.Unicode.GetBytes(Value);
            }
            // There is a single length byte, so values above 251 bytes do not fit.
            packet[index++] =(byte) Valuebytes.Length;
            LoadDatabytes(ref packet, ref index, Valuebytes);

        }
    }
}
