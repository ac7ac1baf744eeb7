/*
 * Carries a machine name and its UUID as one separated text payload in the configured encoding,
 * which is decoded and split on reading and joined on writing.
 */
using System;
using System.Text;

namespace AMAP.Messages
{
    /// <summary>
    /// Sends machine name and UUID as "name|uuid".
    /// </summary>
    public class MachineNameMessage : AmaMessage
    {
        public MachineNameMessage()
        {
            Type = AmaMessageType.MachineName;
            SequenceId = GetUniqueSequenceId();
        }

        public string MachineName { get; set; }
        public string Uuid { get; set; }

        public override void FromRawMessage(AMAP.Transport.RawMessage rawMessage)
        {
            var reply = Options.Encoding().GetString(rawMessage.Payload);
            var actualReply = reply.Split(new[] { '|' });

            // A '|' inside the name gives more than two parts and is rejected.
            if (actualReply.Length != 2)
            {
                throw new ArgumentException("Illegal payload", nameof(rawMessage));
            }

            // The header is copied only once the payload splits into exactly two parts, so a
            // failed parse changes nothing.
            SequenceId = rawMessage.Header.SequenceId;

            Type = rawMessage.Header.Type;

            MachineName = actualReply[0];
            // The UUID is kept as raw text, and its format is not validated.
            Uuid = actualReply[1];
        }

        public override AMAP.Transport.RawMessage ToRawMessage()
        {
            // Concatenation turns a null field into an empty part, e.g. name "pc1" with a null
            // Uuid gives "pc1|".
            var message = MachineName + "|" + Uuid;
            var messageBytes = Options.Encoding().GetBytes(message);
            return new AMAP.Transport.RawMessage(SequenceId, (byte)Type, Convert.ToUInt16(messageBytes.Length))
            { Payload = messageBytes };
        }
    }
}
