/*
 * Answers a key exchange with the peer's public key, sent as a raw string in Options.Encoding()
 * that fills the whole payload.
 */
using System;

namespace AMAP.Messages
{
    public class KeyExchangeResponse : AmaMessage
    {
        public KeyExchangeResponse()
        {
            Type = AmaMessageType.KeyExchangeResponse;
        }

        public string PubKey { get; set; }

        public override void FromRawMessage(AMAP.Transport.RawMessage rawMessage)
        {
            SequenceId = rawMessage.Header.SequenceId;

            PubKey = Options.Encoding().GetString(rawMessage.Payload);
        }

        public override AMAP.Transport.RawMessage ToRawMessage()
        {
            // Convert.ToUInt16 throws OverflowException above 65535 payload bytes.
            var payload = Options.Encoding().GetBytes(PubKey);
            return new AMAP.Transport.RawMessage(SequenceId, (byte)Type, Convert.ToUInt16(payload.Length))
            { Payload = payload };
        }
    }
}
