/*
 * Checks the framing layer without any transport. MessageSender cuts messages into packets, their
 * bytes are fed to a MessageReceiver in arbitrary pieces or out of order, and the tests check the
 * reassembled messages, the errors for missing or out-of-place packets, and the concrete types
 * AmaMessageFactory picks.
 */
using System.Collections.Generic;
using System.Linq;
using AMAP.Messages;
using AMAP.Receiver;
using AMAP.Sender;
using AMAP.Transport;
using Xunit;

namespace Tests.Amap
{
    public class MessageReceiverTests
    {
        /// <summary>
        /// Joins the bytes of all packets of one message, as they would follow each other on the
        /// wire.
        /// </summary>
        private static byte[] Bytes(RawMessage message)
        {
            return MessageSender.GetInstance().GetPackets(message).SelectMany(p => p.ToByte()).ToArray();
        }

        [Fact]
        public void StreamCutAtOddPlacesGivesEachMessage()
        {
            var long1 = new RawMessage(7, (byte)AmaMessageType.CertificateResponse, 100)
                { Payload = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray() };
            var empty = new StateRequest { SequenceId = 8 }.ToRawMessage();
            var shortOne = new UpnResponse { SequenceId = 9, Upn = "user@example.org" }.ToRawMessage();
            byte[] stream = Bytes(long1).Concat(Bytes(empty)).Concat(Bytes(shortOne)).ToArray();

            var receiver = new MessageReceiver();
            var received = new List<RawMessage>();
            receiver.MessageReceived += (sender, args) => received.Add(args.Message);
            int position = 0;
            // The pieces are 1, 2, 5, 19, 23, 4 and 60 bytes long, 114 in all, so cuts fall inside
            // headers and across message boundaries; Math.Min keeps the last piece within the
            // stream if it is shorter.
            foreach (int cut in new[] { 1, 2, 5, 19, 23, 4, 60 })
            {
                int length = System.Math.Min(cut, stream.Length - position);
                receiver.ProcessBytes(stream.Skip(position).Take(length).ToArray());
                position += length;
            }
            // Whatever follows the 114th byte goes in as one final piece, possibly empty.
            receiver.ProcessBytes(stream.Skip(position).ToArray());

            // The three messages arrive once each and in order, which the sequence ids 7, 8 and 9
            // show.
            Assert.Equal(new byte[] { 7, 8, 9 }, received.Select(m => m.Header.SequenceId));
            Assert.Equal(long1.Payload, received[0].Payload);
            Assert.Empty(received[1].Payload);
            Assert.Equal("user@example.org", ((UpnResponse)AmaMessageFactory.FromRawMessage(received[2])).Upn);
        }

        [Fact]
        public void SkippedPacketAndUnknownMessageAreReported()
        {
            var packets = MessageSender.GetInstance().GetPackets(
                new RawMessage(11, (byte)AmaMessageType.CertificateResponse, 60) { Payload = new byte[60] });
            var receiver = new MessageReceiver();

            receiver.ProcessBytes(packets[0].ToByte());
            // Packet 2 after packet 0 throws, and PacketNo names the first packet that was
            // skipped, here 1.
            var missing = Assert.Throws<PacketMissingException>(() => receiver.ProcessBytes(packets[2].ToByte()));
            Assert.Equal(1, missing.PacketNo);
            // A fresh receiver that gets a message's second packet first rejects it with
            // ArgumentException.
            Assert.Throws<System.ArgumentException>(() => new MessageReceiver().ProcessBytes(packets[1].ToByte()));
        }

        [Fact]
        public void FactoryPicksTaggedMessageByItsCommand()
        {
            var request = new CertificateListRequest { User = "u", CacheVersion = new byte[] { 1 } };
            var response = new CertificateListResponse { CacheVersion = new byte[] { 2 }, CertificateNames = new List<string> { "a", "b" } };

            // Each message is turned into a raw message and parsed back, and the factory must give
            // back its concrete type with its fields intact.
            var parsedRequest = Assert.IsType<CertificateListRequest>(AmaMessageFactory.FromRawMessage(request.ToRawMessage()));
            var parsedResponse = Assert.IsType<CertificateListResponse>(AmaMessageFactory.FromRawMessage(response.ToRawMessage()));

            Assert.Equal("u", parsedRequest.User);
            Assert.Equal(new[] { "a", "b" }, parsedResponse.CertificateNames);
        }
    }
}
