/*
 * Sends a nonce as plain ASCII text that fills the whole payload, outside the tagged and encrypted
 * formats.
 */
using System;
using System.Text;

namespace AMAP.Messages
{
    public class NonceResponse : AmaMessage
    {
        public NonceResponse()
        {
            Type = AmaMessageType.NonceResponse;
            SequenceId = GetUniqueSequenceId();
        }

        public string Nonce { get; set; }

        public override void FromRawMessage(AMAP.Transport.RawMessage rawMessage)
        {
            // An empty payload is rejected before the header is read.
            if (rawMessage.PayloadLength == 0)
            {
                throw new ArgumentException("No data to sign", nameof(rawMessage));
            }

            SequenceId = rawMessage.Header.SequenceId;

            // ASCII decoding turns any byte above 0x7F into '?', so only 7-bit nonces survive
            // unchanged.
            Nonce = Encoding.ASCII.GetString(rawMessage.Payload);
        }

        public override AMAP.Transport.RawMessage ToRawMessage()
        {
            // ASCII encoding replaces non-ASCII characters with '?'.
            var payload = Encoding.ASCII.GetBytes(Nonce);
            return new AMAP.Transport.RawMessage(SequenceId, (byte)Type, Convert.ToUInt16(payload.Length))
            { Payload = payload };
        }
    }
}
