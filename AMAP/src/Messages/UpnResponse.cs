/*
 * Response message whose whole payload is the UPN as UTF-8 text, with no tags or marker. Parsing
 * takes the sequence id from the header and decodes the payload, and serializing encodes the
 * string and uses its byte count as the length.
 */
using System;
using System.Text;
using AMAP.Transport;

namespace AMAP.Messages
{
    public class UpnResponse : AmaMessage
    {
        public UpnResponse()
        {
            this.Type = AmaMessageType.UpnResponse;
        }

        public string Upn { get; set; }

        public override void FromRawMessage(RawMessage rawMessage)
        {
            // An empty payload throws before any property is set, so the object keeps its earlier
            // values.
            if (rawMessage.PayloadLength == 0)
            {
                throw new ArgumentException("No upn in payload", "rawMessage");
            }

            this.SequenceId = rawMessage.Header.SequenceId;
            this.Upn = Encoding.UTF8.GetString(rawMessage.Payload);
        }

        public override RawMessage ToRawMessage()
        {
            var payload = Encoding.UTF8.GetBytes(this.Upn);
            // Convert.ToUInt16 throws OverflowException if the encoded UPN exceeds 65535 bytes.
            var raw = new RawMessage(this.SequenceId, (byte)this.Type, Convert.ToUInt16(payload.Length));
            raw.Payload = payload;

            return raw;
        }

    }
}
