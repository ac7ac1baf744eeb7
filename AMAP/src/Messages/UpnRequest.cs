/*
 * UPN request message with no payload. The constructor assigns a fresh id from
 * GetUniqueSequenceId, parsing copies only the header's sequence id, and serializing writes a zero
 * payload length.
 */
using System;
using AMAP.Transport;

namespace AMAP.Messages
{
    public class UpnRequest : AmaMessage
    {
        public UpnRequest()
        {
            this.Type = AmaMessageType.UpnRequest;
            this.SequenceId = GetUniqueSequenceId();
        }

        public override void FromRawMessage(RawMessage rawMessage)
        {
            this.SequenceId = rawMessage.Header.SequenceId;
        }

        public override RawMessage ToRawMessage()
        {
            return new RawMessage(this.SequenceId, (byte)this.Type, Convert.ToUInt16(0));
        }
    }
}
