/*
 * Splits raw messages into numbered packets and keeps each message's packets in a cache keyed by
 * sequence id. The client uses that cache to resend packets when the peer asks for a retry and
 * drops the entry once the peer acknowledges. All cache access is locked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AMAP.Transport;

namespace AMAP.Sender
{
    public class MessageSender : IMessageSender
    {
        private static IMessageSender instance;

        internal MessageSender()
        {
            messageCache = new Dictionary<byte, IList<Packet>>();
        }

        private readonly IDictionary<byte, IList<Packet>> messageCache;


        public static IMessageSender GetInstance()
        {
            // Lazily creates one shared instance on first call.
            return instance ?? (instance = new MessageSender());
        }

        public IList<Packet> GetPackets(RawMessage message)
        {
            var packets = new List<Packet>();
            ushort packetCount = 0;

            // Example with a 40-byte payload: packet 0 takes 14 bytes, packet 1 takes 17, packet 2
            // takes the last 9. An empty payload yields just packet 0 with no payload bytes.
            var payload = message.Payload.Take(Options.MAX_PACKET_SIZE - Options.HEADER_FIRST_PACKET).ToArray();
            var remainingPayload = message.Payload.Skip(payload.Length).ToArray();
            packets.Add(GetFirstPacket(message, payload));

            while (remainingPayload.Length != 0)
            {
                ++packetCount;
                payload = remainingPayload.Take(Options.MAX_PACKET_SIZE - Options.HEADER_PACKET).ToArray();
                remainingPayload = remainingPayload.Skip(payload.Length).ToArray();
                packets.Add(GetPacket(message.Header.SequenceId, packetCount, payload));
            }

            lock (messageCache)
            {
                // Remove before Add replaces an earlier message with the same sequence id instead
                // of Add throwing on the duplicate key.
                messageCache.Remove(message.Header.SequenceId);
                messageCache.Add(message.Header.SequenceId, packets);
            }
            return packets;
        }

        public IList<Packet> GetPacketsForRetry(byte sequenceId, int packetNo)
        {
            lock (messageCache)
            {
                if (messageCache.TryGetValue(sequenceId, out var packetsOfMessage))
                {
                    // Returns a new list holding packets numbered packetNo and up, in ascending
                    // order; the cached list itself is not handed out.
                    return new List<Packet>(packetsOfMessage.Where(p => p.PacketNo >= packetNo).OrderBy(p => p.PacketNo));
                }
            }

            return new List<Packet>();
        }

        public void RemoveMessageFromCache(byte sequenceId)
        {
            lock (messageCache)
            {
                messageCache.Remove(sequenceId);
            }
        }

        private Packet GetFirstPacket(RawMessage message, byte[] payload)
        {
            // Only packet 0 carries the message type and total payload length.
            return new Packet(message.Header.SequenceId, 0)
            {
                Type = (byte) message.Header.Type,
                Length = (ushort) message.PayloadLength,
                Payload = payload
            };
        }

        private Packet GetPacket(byte sequenceId, ushort packetNo, byte[] payload)
        {
            return new Packet(sequenceId, packetNo)
            {
                Payload = payload
            };
        }
    }
}
