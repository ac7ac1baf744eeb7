/*
 * Untagged request whose whole payload is the text of SerialNo in the encoding from Options, sent
 * with a fresh sequence id.
 */
using System;

namespace AMAP.Messages
{
    /// <summary>
    /// Asks for the certificate with the given serial number or name, sent as text.
    /// </summary>
    public class CertificateRequest : AmaMessage
    {
        public CertificateRequest()
        {
            Type = AmaMessageType.CertificateRequest;
            SequenceId = GetUniqueSequenceId();
        }

        public string SerialNo { get; set; }

        public override void FromRawMessage(AMAP.Transport.RawMessage rawMessage)
        {
            SequenceId = rawMessage.Header.SequenceId;
            // An empty payload is accepted and gives an empty string.
            SerialNo = Options.Encoding().GetString(rawMessage.Payload);
        }

        public override AMAP.Transport.RawMessage ToRawMessage()
        {
            var payload = Options.Encoding().GetBytes(SerialNo);
            // The header length is 16 bits; Convert.ToUInt16 throws OverflowException for a
            // payload above 65535 bytes.
            return new AMAP.Transport.RawMessage(SequenceId, (byte)Type, Convert.ToUInt16(payload.Length))
            { Payload = payload };
        }
    }
}
