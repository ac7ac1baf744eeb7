/*
 * Carries one state byte. Like ErrorMessage, it can answer another message by setting
 * SequenceIdToReferTo, which replaces this message's own id in the outgoing header.
 */
using System;

namespace AMAP.Messages
{
    public class StateMessage : AmaMessage
    {
        public StateMessage()
        {
            Type = AmaMessageType.State;
            SequenceId = GetUniqueSequenceId();
        }

        public AmaState State { get; set; }
        /// <summary>
        /// Becomes true only through the SequenceIdToReferTo setter, even when the value assigned
        /// is 0.
        /// </summary>
        private bool referToOtherMessage;
        private byte sequenceIdToReferTo;

        public byte SequenceIdToReferTo
        {
            get => sequenceIdToReferTo;
            set
            {
                referToOtherMessage = true;
                sequenceIdToReferTo = value;
            }
        }

        public override void FromRawMessage(AMAP.Transport.RawMessage rawMessage)
        {
            // The payload must be exactly one byte.
            if (rawMessage.PayloadLength != 1)
            {
                throw new ArgumentException("Payload length of state message must be equal to 1", nameof(rawMessage));
            }
            SequenceId = rawMessage.Header.SequenceId;

            // The cast does not check that the byte is a defined AmaState, so unknown values pass
            // through as they are.
            State = (AmaState)rawMessage.Payload[0];
        }

        public override AMAP.Transport.RawMessage ToRawMessage()
        {
            var payload = new byte[1];
            payload[0] = (byte)State;

            // For example, after SequenceIdToReferTo = 3 the header carries 3 instead of
            // SequenceId.
            var sequenceIdToUse = referToOtherMessage ? SequenceIdToReferTo : SequenceId;

            return new AMAP.Transport.RawMessage(sequenceIdToUse, (byte)Type, Convert.ToUInt16(payload.Length))
            { Payload = payload };
        }
    }
}
