using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AMAP.Transport;
using NLog;

namespace AMAP.Receiver
{
    /// <summary>
    /// Cuts incoming bytes into packets (layout as in Packet.ToByte), reassembles the messages
    /// per sequence id and raises MessageReceived for each complete one. A read may hold several
    /// packets or part of one; an incomplete packet waits for the next bytes.
    /// </summary>
    public class MessageReceiver
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// A message whose next packet does not arrive within this time raises PacketTimedOut.
        /// </summary>
        private const int PacketTimeout = 2000;

        /// <summary>
        /// After this many time-outs without progress the message is dropped.
        /// </summary>
        private const int MaxTimeouts = 3;

        private readonly object syncRoot = new object();
        private readonly Dictionary<byte, PendingMessage> pendingMessages = new Dictionary<byte, PendingMessage>();
        private byte[] buffer = new byte[0];

        public event RawMessagEventHandler MessageReceived;

        public event PacketTimedOutEventHandler PacketTimedOut;

        /// <summary>
        /// Throws PacketMissingException when a packet number was skipped, so that the caller can
        /// ask for a resend, and ArgumentException for a packet that starts no known message.
        /// </summary>
        public void ProcessBytes(byte[] data)
        {
            var completed = new List<RawMessage>();
            Exception error = null;

            lock (syncRoot)
            {
                buffer = buffer.Concat(data).ToArray();
                Packet packet;
                while ((packet = CutPacket()) != null)
                {
                    try
                    {
                        RawMessage message = AddPacket(packet);
                        if (message != null)
                        {
                            completed.Add(message);
                        }
                    }
                    catch (Exception e) when (e is PacketMissingException || e is ArgumentException)
                    {
                        error = error ?? e;
                    }
                }
            }

            foreach (var message in completed)
            {
                MessageReceived?.Invoke(this, new RawMessageEventArgs(message));
            }

            if (error != null)
            {
                throw error;
            }
        }

        /// <summary>
        /// Takes the next whole packet from the buffer, or returns null when the bytes are not
        /// complete yet. The payload length follows from the message length in packet 0.
        /// </summary>
        private Packet CutPacket()
        {
            if (buffer.Length < Options.HEADER_PACKET)
            {
                return null;
            }

            byte sequenceId = buffer[0];
            ushort packetNo = (ushort)(buffer[1] | buffer[2] << 8);
            Packet packet = new Packet(sequenceId, packetNo);
            int headerLength = Options.HEADER_PACKET;
            int payloadLength;

            if (packetNo == 0)
            {
                headerLength = Options.HEADER_FIRST_PACKET;
                if (buffer.Length < headerLength)
                {
                    return null;
                }

                packet.Type = buffer[3];
                packet.Length = (ushort)(buffer[4] | buffer[5] << 8);
                payloadLength = Math.Min((int)packet.Length, Options.MAX_PACKET_SIZE - Options.HEADER_FIRST_PACKET);
            }
            else if (pendingMessages.TryGetValue(sequenceId, out var pending))
            {
                int offset = Options.MAX_PACKET_SIZE - Options.HEADER_FIRST_PACKET +
                             (packetNo - 1) * (Options.MAX_PACKET_SIZE - Options.HEADER_PACKET);
                payloadLength = Math.Max(0, Math.Min(pending.Message.Header.Length - offset,
                    Options.MAX_PACKET_SIZE - Options.HEADER_PACKET));
            }
            else
            {
                payloadLength = Math.Min(buffer.Length - headerLength, Options.MAX_PACKET_SIZE - Options.HEADER_PACKET);
            }

            if (buffer.Length < headerLength + payloadLength)
            {
                return null;
            }

            packet.Payload = buffer.Skip(headerLength).Take(payloadLength).ToArray();
            buffer = buffer.Skip(headerLength + payloadLength).ToArray();
            return packet;
        }

        /// <summary>
        /// Returns the message once its last packet is in, otherwise null.
        /// </summary>
        private RawMessage AddPacket(Packet packet)
        {
            PendingMessage pending;
            if (packet.PacketNo == 0)
            {
                pendingMessages.TryGetValue(packet.SequenceId, out var replaced);
                replaced?.Timer.Dispose();
                pending = new PendingMessage(RawMessage.FromFirstPacket(packet), packet);
                pending.Timer = new Timer(OnTimeout, pending, PacketTimeout, Timeout.Infinite);
                pendingMessages[packet.SequenceId] = pending;
            }
            else if (!pendingMessages.TryGetValue(packet.SequenceId, out pending))
            {
                throw new ArgumentException(
                    $"Packet {packet.PacketNo} of sequence {packet.SequenceId} belongs to no message in progress", nameof(packet));
            }

            pending.Message.AddPacket(packet);
            if (packet.PacketNo >= pending.LastPacket.PacketNo)
            {
                pending.LastPacket = packet;
                pending.Timeouts = 0;
            }

            if (!pending.Message.IsComplete())
            {
                pending.Timer.Change(PacketTimeout, Timeout.Infinite);
                return null;
            }

            pending.Timer.Dispose();
            pendingMessages.Remove(packet.SequenceId);
            return pending.Message;
        }

        private void OnTimeout(object state)
        {
            var pending = (PendingMessage)state;
            lock (syncRoot)
            {
                if (!pendingMessages.TryGetValue(pending.LastPacket.SequenceId, out var current) || current != pending)
                {
                    return;
                }

                if (++pending.Timeouts > MaxTimeouts)
                {
                    Log.Warn($"Message {pending.LastPacket.SequenceId} stalled after packet {pending.LastPacket.PacketNo}, dropping it.");
                    pending.Timer.Dispose();
                    pendingMessages.Remove(pending.LastPacket.SequenceId);
                    return;
                }

                pending.Timer.Change(PacketTimeout, Timeout.Infinite);
            }

            Log.Debug($"Message {pending.LastPacket.SequenceId} stalled after packet {pending.LastPacket.PacketNo}.");
            PacketTimedOut?.Invoke(this, new PacketTimedOutEventArgs(pending.LastPacket));
        }

        private class PendingMessage
        {
            public PendingMessage(RawMessage message, Packet firstPacket)
            {
                Message = message;
                LastPacket = firstPacket;
            }

            public RawMessage Message { get; }

            public Packet LastPacket { get; set; }

            public int Timeouts { get; set; }

            public Timer Timer { get; set; }
        }
    }
}
