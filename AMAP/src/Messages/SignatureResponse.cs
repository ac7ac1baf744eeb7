/*
 * Untagged reply that takes the entire payload as the signature and refuses an empty one.
 */
using System;

namespace AMAP.Messages
{
    /// <summary>
    /// Reply to a SignatureRequest; the whole payload is the signature.
    /// </summary>
    public class SignatureResponse : AmaMessage
    {
        public SignatureResponse()
        {
            Type = AmaMessageType.SignatureResponse;
        }

        public byte[] Signature { get; set; }

        public override void FromRawMessage(AMAP.Transport.RawMessage rawMessage)
        {
            // Validation comes before assignment, so a rejected message leaves SequenceId and
            // Signature untouched.
            if (rawMessage.PayloadLength == 0)
            {
                throw new ArgumentException("No signature", nameof(rawMessage));
            }

            SequenceId = rawMessage.Header.SequenceId;
            Signature = rawMessage.Payload;
        }

        public override AMAP.Transport.RawMessage ToRawMessage()
        {
            // Signature must be non-null. Its length fills a 16-bit field, so Convert.ToUInt16
            // throws above 65535 bytes.
            return new AMAP.Transport.RawMessage(SequenceId, (byte)Type, Convert.ToUInt16(Signature.Length))
            { Payload = Signature };
        }
    }
}
