/*
 * Turns a password login into a raw message of decoded text and back, mapping the three separated
 * fields to Nonce, User and Password in that fixed order.
 */
using System;

namespace AMAP.Messages
{
    /// <summary>
    /// Sends nonce, user and password as "nonce|user|password".
    /// </summary>
    public class LoginWithPasswordRequest : AmaMessage
    {
        public LoginWithPasswordRequest()
        {
            Type = AmaMessageType.LoginWithPasswordRequest;
            SequenceId = GetUniqueSequenceId();
        }

        public string User { get; set; }
        public string Password { get; set; }
        public string Nonce { get; set; }


        public override void FromRawMessage(AMAP.Transport.RawMessage rawMessage)
        {
            var payload = Options.Encoding().GetString(rawMessage.Payload);
            var actualPayload = payload.Split(new[] { '|' });

            // Exactly three parts are required; a '|' in the password adds a part and is rejected.
            if (actualPayload.Length != 3)
            {
                throw new ArgumentException("Illegal payload", nameof(rawMessage));
            }

            // Header values are copied only after the part count check passes, so a rejected
            // payload leaves this object unchanged.
            SequenceId = rawMessage.Header.SequenceId;

            Type = rawMessage.Header.Type;

            // The nonce comes first, ahead of the credentials, matching the order ToRawMessage
            // writes.
            Nonce = actualPayload[0];
            User = actualPayload[1];
            Password = actualPayload[2];
        }

        public override AMAP.Transport.RawMessage ToRawMessage()
        {
            // Null properties become empty parts, e.g. all three null give "||", which still
            // parses back as three empty strings.
            var payload = Nonce + "|" + User + "|" + Password;
            var payloadBytes = Options.Encoding().GetBytes(payload);
            return new AMAP.Transport.RawMessage(SequenceId, (byte)Type, Convert.ToUInt16(payloadBytes.Length))
            { Payload = payloadBytes };
        }
    }
}
