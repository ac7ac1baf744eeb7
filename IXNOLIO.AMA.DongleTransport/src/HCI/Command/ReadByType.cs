/*
 * Encodes an attribute-client request with message id 0x02 carrying a 128-bit type UUID and an
 * attribute handle range over one connection, defaulting to the whole range.
 */
using AmaUtils;
using System;
using System.Linq;

namespace IXNOLIO.AMA.DongleTransport.HCI.Command
{
    /// <summary>
    /// 3.4.4.1 Read By Type Request
    /// </summary>
    class ReadByType : HciCommand
    {
        private const byte FORMAT_128_BIT = 16;

        public ushort FirstAttributeHandle { get; set; } = 0x0001;
        public ushort LastAttributeHandle { get; set; } = 0xFFFF;

        public uint ConnectionHandle { get; set; }

        public string UUID { get; set; }

        protected override CommandClass GetCommandClassId()
        {
            return CommandClass.AttributeClient;
        }

        protected override byte GetDataLength()
        {
            // 22 bytes: a connection byte, two 16-bit handles, a format byte and 16 UUID bytes (1
            // + 4 + 1 + 16).
            return 22;
        }

        protected override byte GetMessageId()
        {
            return 0x02;
        }

        protected override void FillPacket(ref byte[] packet, ref int index)
        {
            packet[index++] = GetByteFromBitValue(ConnectionHandle, 0);
            packet[index++] = GetByteFromBitValue(FirstAttributeHandle, 0);
            packet[index++] = GetByteFromBitValue(FirstAttributeHandle, 1);
            packet[index++] = GetByteFromBitValue(LastAttributeHandle, 0);
            packet[index++] = GetByteFromBitValue(LastAttributeHandle, 1);
            packet[index++] = FORMAT_128_BIT;
            // The converted UUID bytes are reversed before copying. If there are fewer than 16 the
            // trailing bytes stay zero, and any extra bytes are cut at the packet end.
            byte[] data = UUID.ToByteArray();
            Array.Reverse(data);
            LoadDatabytes(ref packet, ref index, data);
        }
    }
}
