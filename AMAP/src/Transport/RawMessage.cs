/*
 * Reassembles one incoming message from its packets and holds the two static type lists that
 * decide which message types carry ciphertext and which must be acknowledged. FromFirstPacket
 * builds the header from packet 0's sequence id, type and declared total length. Each packet,
 * packet 0 included, then goes through AddPacket, which appends accepted payloads in order and
 * throws on a bad start or a gap. IsComplete compares the joined length with the declared one.
 * Outgoing messages also use Payload, which the sender may replace with ciphertext and then split.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AMAP.Messages;
using NLog;

namespace AMAP.Transport
{
    /// <summary>
    /// Collects the packets of one message in order and joins their payloads.
    /// </summary>
    public class RawMessage
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Payloads of these types are turned into ciphertext before splitting and back into
        /// cleartext after reassembly; each lookup is a linear Contains over this list.
        /// </summary>
        private static readonly List<AmaMessageType> MessagesToBeEncrypted = new List<AmaMessageType>
        {
            AmaMessageType.CertificateRequest,
            AmaMessageType.CertificateResponse,
            AmaMessageType.SignatureRequest,
            AmaMessageType.SignatureResponse,
            AmaMessageType.LoginWithCertificateRequest,
            AmaMessageType.LoginWithPasswordRequest,
            AmaMessageType.DecryptionRequest,
            AmaMessageType.DecryptionResponse,
            AmaMessageType.KeyImportKeyExchangeRequest,
            AmaMessageType.KeyImportKeyExchangeResponse,
            AmaMessageType.KeyImportRequest,
            AmaMessageType.KeyImportResponse,
            AmaMessageType.CertImportRequest,
            AmaMessageType.CertImportResponse,
            AmaMessageType.EncryptedTaMessage,
            AmaMessageType.Fido2Request,
            AmaMessageType.Fido2Response
        };

        /// <summary>
        /// Incoming messages of these types get an AcknowledgeMessage back. A type may sit in both
        /// lists, as DecryptionResponse does.
        /// </summary>
        private static readonly List<AmaMessageType> MessagesExpectingAcknowledge = new List<AmaMessageType>()
        {
            AmaMessageType.State,
            AmaMessageType.LoginWithCertificateRequest,
            AmaMessageType.LoginWithPasswordRequest,
            AmaMessageType.SignatureResponse,
            AmaMessageType.CertificateResponse,
            AmaMessageType.Error,
            AmaMessageType.LockRequest,
            AmaMessageType.KeyExchangeResponse,
            AmaMessageType.NonceResponse,
            AmaMessageType.AuthenticationRequired,
            AmaMessageType.DecryptionResponse,
            AmaMessageType.KeyImportKeyExchangeResponse,
            AmaMessageType.KeyImportResponse,
            AmaMessageType.CertImportResponse,
            AmaMessageType.CertificateListResponse,
            AmaMessageType.EncryptedTaMessage,
            AmaMessageType.Fido2Response,
            AmaMessageType.UpnResponse
        };

        /// <summary>
        /// Accepted packets in arrival order; only the last entry's number is used by the gap and
        /// duplicate checks.
        /// </summary>
        private readonly List<Packet> receivedPackets = new List<Packet>();

        /// <summary>
        /// Starts empty, so the first append and IsComplete work before any packet has arrived.
        /// </summary>
        public byte[] Payload { get; set; } = new Byte[0];

        /// <summary>
        /// The declared length is a UInt16, so a message can state at most 65535 payload bytes.
        /// </summary>
        public RawMessage(byte sequenceId, byte type, UInt16 length)
        {
            Header = new MessageHeader(sequenceId, type, length);
        }

        public int PayloadLength => Payload.Length;

        public MessageHeader Header { get; }

        public static bool IsEncryptable(AmaMessageType type)
        {
            return MessagesToBeEncrypted.Contains(type);
        }

        public static bool NeedsAcknowledgement(AmaMessageType type)
        {
            return MessagesExpectingAcknowledge.Contains(type);
        }

        public static RawMessage FromFirstPacket(Packet packet)
        {
            if (packet.PacketNo != 0)
            {
                throw new ArgumentException("First packet needs to have a packet no of 0", nameof(packet));
            }

            // Packet 0's payload is not taken here. The caller must still pass packet 0 to
            // AddPacket, or the first AddPacket with a later number throws.
            return new RawMessage(packet.SequenceId, packet.Type, packet.Length);
        }

        public void AddPacket(Packet packet)
        {
            // Reassembly must start with packet 0.
            if (receivedPackets.Count == 0 && packet.PacketNo != 0)
            {
                throw new ArgumentException("First packet needs to have a packet no of 0", nameof(packet));
            }

            // A jump over a packet number stops reassembly; the resend starts from the packet
            // after the last accepted one, e.g. last 2 and incoming 5 asks from 3.
            if (receivedPackets.Count > 0 && packet.PacketNo > receivedPackets.Last().PacketNo + 1)
            {
                var retryFromPacket = (ushort) (receivedPackets.Last().PacketNo + 1);
                throw new PacketMissingException(packet.SequenceId, retryFromPacket);
            }

            // Repeated or older packet numbers are skipped without error, so resent packets that
            // overlap do no harm.
            if (IsDuplicate(packet))
            {
                return;
            }

            receivedPackets.Add(packet);
            // Each append copies everything joined so far, e.g. payloads of 14, 17 and 9 bytes
            // build arrays of 14, 31 and then 40 bytes.
            var updatedPayload = new byte[Payload.Length + packet.Payload.Length];
            Buffer.BlockCopy(Payload, 0, updatedPayload, 0, Payload.Length);
            Buffer.BlockCopy(packet.Payload, 0, updatedPayload, Payload.Length, packet.Payload.Length);
            Payload = updatedPayload;
        }

        /// <summary>
        /// Uses greater-or-equal, so a message is also complete when more bytes arrive than the
        /// header length states.
        /// </summary>
        public bool IsComplete()
        {
            Log.Trace($"Headerlength is {Header.Length}, actual payloadlength is {PayloadLength}");
            // With a declared length of 40, this is false after 31 bytes and true once 40 bytes
            // have been joined.
            return PayloadLength >= Header.Length;
        }

        private bool IsDuplicate(Packet packet)
        {
            // True for any number not above the last accepted one, e.g. when the last accepted is
            // 3 and the incoming is 2 or 3.
            return receivedPackets.Count > 0 && !(packet.PacketNo > receivedPackets.Last().PacketNo);
        }
    }
}
