/*
 * Signals a gap in incoming packets; the client catches it and asks the peer to resend from
 * PacketNo.
 */
using System;

namespace AMAP.Transport
{
    public class PacketMissingException : Exception
    {
        public PacketMissingException(byte sequenceId, ushort packetNo)
        {
            SequenceId = sequenceId;
            PacketNo = packetNo;
        }

        public byte SequenceId { get; }

        public ushort PacketNo { get; }
    }
}
