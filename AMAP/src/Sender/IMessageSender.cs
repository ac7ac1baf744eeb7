/*
 * Turns raw messages into packets, returns packets for a retry by sequence id and packet number,
 * and evicts cached messages.
 */
using System.Collections.Generic;
using AMAP.Transport;

namespace AMAP.Sender
{
    public interface IMessageSender
    {
        IList<Packet> GetPackets(RawMessage message);

        IList<Packet> GetPacketsForRetry(byte sequenceId, int packetNo);

        void RemoveMessageFromCache(byte sequenceId);
    }
}
