/*
 * Reads and writes a state request that carries nothing beyond its header.
 */
using System;

namespace AMAP.Messages
{
    /// <summary>
    /// Asks for the current state; the payload is empty.
    /// </summary>
    public class StateRequest : AmaMessage
    {
        public StateRequest()
        {
            Type = AmaMessageType.StateRequest;
            // Outgoing requests take their id from GetUniqueSequenceId until FromRawMessage
            // replaces it with the header's.
            SequenceId = GetUniqueSequenceId();
        }

        public override void FromRawMessage(AMAP.Transport.RawMessage rawMessage)
        {
            SequenceId = rawMessage.Header.SequenceId;
        }

        public override AMAP.Transport.RawMessage ToRawMessage()
        {
            // The length is zero and no Payload is assigned.
            return new AMAP.Transport.RawMessage(SequenceId, (byte)Type, Convert.ToUInt16(0));
        }
    }
}
