/*
 * Encodes a signature request as pipe-separated text in Options.Encoding(), in the order serial,
 * data, hash algorithm, PIN flag and process name. Only the first two are required, and the later
 * fields are positional. A '|' inside any value shifts every field after it.
 */
using System;
using System.Text;
using AMAP.Crypto;

namespace AMAP.Messages
{
    public class SignatureRequest : AmaMessage
    {
        public SignatureRequest()
        {
            Type = AmaMessageType.SignatureRequest;
            SequenceId = GetUniqueSequenceId();
        }

        public string HashAlgorithm { get; set; }

        public byte[] Data { get; set; }
        public string SerialNo { get; set; }
        public string ProcessName { get; set; }
        public bool? PinNeeded { get; set; }

        public override void FromRawMessage(AMAP.Transport.RawMessage rawMessage)
        {
            var payload = Options.Encoding().GetString(rawMessage.Payload);
            // Any '|' inside the data or serial text splits it into extra fields.
            var actualPayload = payload.Split(new[] { '|' });

            // At least the serial and data fields are needed.
            if (actualPayload.Length < 2)
            {
                throw new ArgumentException("Illegal payload", nameof(rawMessage));
            }

            SequenceId = rawMessage.Header.SequenceId;

            Type = rawMessage.Header.Type;

            SerialNo = actualPayload[0];
            // Data is turned back into bytes as UTF-8, the reverse of the GetString in
            // ToRawMessage.
            Data = Encoding.UTF8.GetBytes(actualPayload[1]);

            if (actualPayload.Length > 2)
            {
                HashAlgorithm = actualPayload[2];
            }

            if (actualPayload.Length > 3)
            {
                PinNeeded = actualPayload[3] == "1";
            }

            if (actualPayload.Length > 4)
            {
                ProcessName = actualPayload[4];
            }
        }

        public override AMAP.Transport.RawMessage ToRawMessage()
        {
            // The trailing '|' is always written, so the hash field exists even when it is empty.
            var payload = SerialNo + "|" + Encoding.UTF8.GetString(Data) + "|";
            if (!string.IsNullOrEmpty(HashAlgorithm))
            {
                payload += HashAlgorithm;
            }
            if (!(PinNeeded is null))
            {
                payload += "|" + (PinNeeded.Value ? "1" : "0");
            }
            if (!string.IsNullOrEmpty(ProcessName))
            {
                // The empty PIN slot keeps ProcessName in position five. For example, with
                // PinNeeded null and ProcessName "p" the text is "s|d|||p", which splits into five
                // parts. The empty fourth part then reads back as PinNeeded false, not null.
                if (PinNeeded is null)
                {
                    payload += "|";
                }
                payload += "|" + ProcessName;
            }

            var payloadBytes = Options.Encoding().GetBytes(payload);
            return new AMAP.Transport.RawMessage(SequenceId, (byte)Type, Convert.ToUInt16(payloadBytes.Length))
            { Payload = payloadBytes };
        }
    }
}
