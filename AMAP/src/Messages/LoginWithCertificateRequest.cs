using System;

namespace AMAP.Messages
{
    /// <summary>
    /// Sends UPN and serial number as "upn|serial".
    /// </summary>
    public class LoginWithCertificateRequest : AmaMessage
    {
        public LoginWithCertificateRequest()
        {
            Type = AmaMessageType.LoginWithCertificateRequest;
            SequenceId = GetUniqueSequenceId();
        }

        public string Upn { get; set; }
        public string SerialNo { get; set; }

        /// <summary>
        /// Converts a certificate login between its Upn and SerialNo properties and a raw message
        /// whose payload is text in the configured encoding. Reading decodes and splits that text,
        /// and writing joins the two fields in the same order, UPN first.
        /// </summary>
        public override void FromRawMessage(AMAP.Transport.RawMessage rawMessage)
        {
            // Sequence id and type are copied before the payload is checked, so a rejected message
            // still leaves both overwritten.
            SequenceId = rawMessage.Header.SequenceId;

            Type = rawMessage.Header.Type;

            var payload = Options.Encoding().GetString(rawMessage.Payload);
            var actualPayload = payload.Split(new[] { '|' });

            // Exactly one separator is accepted, so a '|' inside either field makes the payload
            // illegal.
            if (actualPayload.Length != 2)
            {
                throw new ArgumentException("Illegal payload", nameof(rawMessage));
            }

            Upn = actualPayload[0];
            SerialNo = actualPayload[1];
        }

        public override AMAP.Transport.RawMessage ToRawMessage()
        {
            // A null field concatenates as empty text, e.g. a null Upn with SerialNo "42" gives
            // "|42".
            var payload = Upn + "|" + SerialNo;
            var payloadBytes = Options.Encoding().GetBytes(payload);
            return new AMAP.Transport.RawMessage(SequenceId, (byte)Type, Convert.ToUInt16(payloadBytes.Length))
            { Payload = payloadBytes };
        }
    }
}
