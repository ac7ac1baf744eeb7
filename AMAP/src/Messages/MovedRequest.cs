/*
 * Builds and reads a moved request with no body, so only the header's sequence id and type travel.
 */
using System;

namespace AMAP.Messages
{
    /// <summary>
    /// Request with an empty payload; only the header matters.
    /// </summary>
    public class MovedRequest : AmaMessage
    {
        public MovedRequest()
        {
            SequenceId = GetUniqueSequenceId();
            Type = AmaMessageType.MovedRequest;
        }

        public override void FromRawMessage(AMAP.Transport.RawMessage rawMessage)
        {
            // The header type is not read back, so Type stays the constructor's value, and any
            // payload is ignored.
            SequenceId = rawMessage.Header.SequenceId;
        }

        public override AMAP.Transport.RawMessage ToRawMessage()
        {
            return new AMAP.Transport.RawMessage(SequenceId, (byte)Type, Convert.ToUInt16(0));
        }
    }
}
