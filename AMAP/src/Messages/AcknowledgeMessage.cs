using System;
using AMAP.Transport;

namespace AMAP.Messages
{
    /// <summary>
    /// Confirms the message with the same sequence id; the payload is empty.
    /// </summary>
    public class AcknowledgeMessage : AmaMessage
    {
        public AcknowledgeMessage()
        {
            Type = AmaMessageType.Acknowledge;
        }

        public override void FromRawMessage(RawMessage rawMessage)
        {
            SequenceId = rawMessage.Header.SequenceId;
        }

        public override RawMessage ToRawMessage()
        {
            return new RawMessage(SequenceId, (byte)Type, Convert.ToUInt16(0));
        }
    }
}
