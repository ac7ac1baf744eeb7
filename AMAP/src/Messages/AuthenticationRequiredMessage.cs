using System;

namespace AMAP.Messages
{
    /// <summary>
    /// Tells that the phone waits for the user to confirm the request with the given sequence
    /// number; the payload is that one byte.
    /// </summary>
    public class AuthenticationRequiredMessage : AmaMessage
    {
        public AuthenticationRequiredMessage()
        {
            Type = AmaMessageType.AuthenticationRequired;
            SequenceId = GetUniqueSequenceId();
        }

        public int SignatureRequestSequenceNumber { get; set; }

        public override void FromRawMessage(AMAP.Transport.RawMessage rawMessage)
        {
            if (rawMessage.PayloadLength != 1)
            {
                throw new ArgumentException("Payload length of authentication required message must be equal to 1", nameof(rawMessage));
            }

            SequenceId = rawMessage.Header.SequenceId;
            SignatureRequestSequenceNumber = rawMessage.Payload[0];
        }

        public override AMAP.Transport.RawMessage ToRawMessage()
        {
            return new AMAP.Transport.RawMessage(SequenceId, (byte)Type, Convert.ToUInt16(1))
            { Payload = new[] { (byte)SignatureRequestSequenceNumber } };
        }
    }
}
