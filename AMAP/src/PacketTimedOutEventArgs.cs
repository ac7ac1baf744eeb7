/*
 * Carries what a retry request needs after a packet times out: the sequence id and the next packet
 * number to ask for.
 */
using System;
using AMAP.Transport;

namespace AMAP
{
    public class PacketTimedOutEventArgs : EventArgs
    {
        public PacketTimedOutEventArgs(Packet packet)
        {
            SequenceId = packet.SequenceId;
            // The ushort cast wraps, so a last packet number of 65535 gives 0.
            ExpectedPacket = (ushort)(packet.PacketNo + 1);
        }

        public ushort ExpectedPacket { get; }

        public byte SequenceId { get; }
    }
}
