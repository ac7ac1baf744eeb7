using AmaUtils;
using System;
using System.Linq;

namespace IXNOLIO.AMA.DongleTransport.HCI.Command
{
    /// <summary>
    /// 3.4.4.9 Read By Group Type Request <br/>
    /// blue.sys 2102 specification says maximum AttributeValue size is actually 253(254) bytes. But when a value that 
    /// big is returned, it is split into several packets: The first being the reponse to this request, the following most possibly
    /// Attribute Declaration packets.
    /// </summary>
    class ReadByGroupType : HciCommand
    {
        private const byte FORMAT_16_BIT = 2;

        private ushort FirstAttributeHandle { get; set; } = 0x0001;
        private ushort LastAttributeHandle { get; set; } = 0xFFFF;

        public uint ConnectionHandle { get; set; }

        public string UUID { get; set; }



        protected override CommandClass GetCommandClassId()
        {
            return CommandClass.AttributeClient;
        }

        protected override byte GetDataLength()
        {
            // 8 bytes: handle, two 2-byte range ends, the format byte, and two UUID bytes; any
            // UUID bytes past these are cut off by LoadDatabytes.
            return 8;
        }

        protected override byte GetMessageId()
        {
            return 0x01;
        }

        protected override void FillPacket(ref byte[] packet, ref int index)
        {
            packet[index++] = GetByteFromBitValue(ConnectionHandle, 0);
            packet[index++] = GetByteFromBitValue(FirstAttributeHandle, 0);
            packet[index++] = GetByteFromBitValue(FirstAttributeHandle, 1);
            packet[index++] = GetByteFromBitValue(LastAttributeHandle, 0);
            packet[index++] = GetByteFromBitValue(LastAttributeHandle, 1);
            // Format byte 2 states a 16-bit UUID, which matches the two bytes of room left.
            packet[index++] = FORMAT_16_BIT;
            // A null UUID throws here before anything is copied.
            byte[] data = UUID.ToByteArray();
            // The UUID bytes are reversed so the last byte of the string form goes out first.
            Array.Reverse(data);
            LoadDatabytes(ref packet, ref index, data);
        }

    }
}
