/*
 * Encodes and decodes a nonce request whose only content is its header.
 */
using System;

namespace AMAP.Messages
{
    /// <summary>
    /// Asks for a nonce; the payload is empty.
    /// </summary>
    public class NonceRequest : AmaMessage
    {
        public NonceRequest()
        {
            Type = AmaMessageType.NonceRequest;
            SequenceId = GetUniqueSequenceId();
        }

        public override void FromRawMessage(AMAP.Transport.RawMessage rawMessage)
        {
            // Only the sequence id is taken, and any payload bytes and the header type are
            // ignored.
            SequenceId = rawMessage.Header.SequenceId;
        }

        public override AMAP.Transport.RawMessage ToRawMessage()
        {
            // No Payload is assigned, so the length is zero.
            return new AMAP.Transport.RawMessage(SequenceId, (byte)Type, Convert.ToUInt16(0));
        }
    }
}
