/*
 * Represents one packet and writes it in wire form: a 6-byte header on packet 0 and a 3-byte
 * header on later packets, followed by the payload.
 */
using System;

namespace AMAP.Transport
{
    public class Packet
    {
        private byte[] payload;

        public Packet(byte sequenceId, ushort packetNo)
        {
            SequenceId = sequenceId;
            PacketNo = packetNo;
        }

        public byte SequenceId { get; }

        public ushort PacketNo { get; }

        public byte Type { get; set; }

        public ushort Length { get; set; }

        public Byte[] Payload
        {
            get { return payload; }
            set
            {
                // The setter copies the array, so later changes to the caller's array do not
                // affect the packet.
                payload = new byte[value.Length];
                Buffer.BlockCopy(value, 0, Payload, 0, value.Length);
            }
        }

        /// <summary>
        /// Layout is sequence id, packet number low then high byte and, on packet 0 only, type and
        /// length low then high byte. Example: packet number 258 is written as 0x02, 0x01.
        /// </summary>
        public byte[] ToByte()
        {
            int headerLength = PacketNo == 0 ? Options.HEADER_FIRST_PACKET : Options.HEADER_PACKET;
            byte[] bytes = new byte[headerLength + payload.Length];
            int position = 0;
            bytes[position++] = SequenceId;
            bytes[position++] = GetByteFromBitValue(PacketNo, 0);
            bytes[position++] = GetByteFromBitValue(PacketNo, 1);

            if (PacketNo == 0)
            {
                bytes[position++] = Type;
                bytes[position++] = GetByteFromBitValue(Length, 0);
                bytes[position++] = GetByteFromBitValue(Length, 1);
            }

            Buffer.BlockCopy(payload, 0, bytes, position, payload.Length);
            return bytes;
        }

        protected byte GetByteFromBitValue(UInt32 value, byte byteNumber)
        {
            // Example: value 0x1234 gives 0x34 for byteNumber 0 and 0x12 for byteNumber 1.
            return (byte) ((value >> (8 * byteNumber)) & 0xFF);
        }
    }
}
