/*
 * Sends a public key as text, with no tags: the whole payload is the key string in
 * Options.Encoding(), and reading decodes the whole payload back.
 */
using System;

namespace AMAP.Messages
{
    public class KeyExchangeRequest : AmaMessage
    {
        public KeyExchangeRequest()
        {
            Type = AmaMessageType.KeyExchangeRequest;
            SequenceId = GetUniqueSequenceId();
        }

        public string PubKey { get; set; }

        public override void FromRawMessage(AMAP.Transport.RawMessage rawMessage)
        {
            SequenceId = rawMessage.Header.SequenceId;
            PubKey = Options.Encoding().GetString(rawMessage.Payload);
        }

        public override AMAP.Transport.RawMessage ToRawMessage()
        {
            var payload = Options.Encoding().GetBytes(PubKey);
            // Convert.ToUInt16 throws OverflowException if the encoded key is longer than 65535
            // bytes.
            return new AMAP.Transport.RawMessage(SequenceId, (byte)Type, Convert.ToUInt16(payload.Length))
            { Payload = payload };
        }
    }
}
