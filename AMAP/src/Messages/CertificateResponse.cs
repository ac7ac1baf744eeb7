/*
 * Untagged reply that treats the entire payload as the certificate and rejects an empty one.
 */
using System;

namespace AMAP.Messages
{
    /// <summary>
    /// Reply to a CertificateRequest; the whole payload is the DER encoded certificate.
    /// </summary>
    public class CertificateResponse : AmaMessage
    {
        public CertificateResponse()
        {
            Type = AmaMessageType.CertificateResponse;
        }

        public byte[] Certificate { get; set; }

        public override void FromRawMessage(AMAP.Transport.RawMessage rawMessage)
        {
            // The length check comes first, so on failure SequenceId is left unchanged.
            if (rawMessage.PayloadLength == 0)
            {
                throw new ArgumentException("No certificate", nameof(rawMessage));
            }

            SequenceId = rawMessage.Header.SequenceId;
            Certificate = rawMessage.Payload;
        }

        public override AMAP.Transport.RawMessage ToRawMessage()
        {
            // Certificate must be set before sending. Its length goes into a 16-bit field, so
            // Convert.ToUInt16 throws above 65535 bytes.
            return new AMAP.Transport.RawMessage(SequenceId, (byte)Type, Convert.ToUInt16(Certificate.Length))
            { Payload = Certificate };
        }
    }
}
