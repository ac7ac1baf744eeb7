/*
 * Frames a FIDO2 response with the same tag layout and the same required fields as Fido2Request.
 * Unlike the request, its constructor draws no sequence id.
 */
using System;

namespace AMAP.Messages
{
    public class Fido2Response : AmaMessage
    {
        public Fido2Response()
        {
            Type = AmaMessageType.Fido2Response;
        }

        public byte[] Fido2Payload { get; set; }
        public byte[] HashDigest { get; set; }
        public long Nonce { get; set; }

        public override void FromRawMessage(AMAP.Transport.RawMessage rawMessage)
        {
            var values = new TaggedValueList();
            values.ParseByteArray(rawMessage.Payload);

            Fido2Payload = values.GetBytes((byte)TagDictionary.Tag.FidoData);
            HashDigest = values.GetBytes((byte)TagDictionary.Tag.Hash);

            // All three values are required. Checking the nonce with Contains turns its absence
            // into an ArgumentException, but a nonce shorter than eight bytes still throws from
            // BitConverter.
            if (Fido2Payload != null && HashDigest != null && values.Contains((byte)TagDictionary.Tag.NonceReqId))
            {
                Nonce = BitConverter.ToInt64(values.GetBytes((byte)TagDictionary.Tag.NonceReqId), 0);
            } 
            else
            {
                throw new ArgumentException("missing required values", "taggedValues");
            }

            // Set only after validation succeeds, so a failed parse does not touch SequenceId.
            SequenceId = rawMessage.Header.SequenceId;
        }

        public override AMAP.Transport.RawMessage ToRawMessage()
        {
            var values = new TaggedValueList();
            values.AddBytes((byte)TagDictionary.Tag.FidoData, Fido2Payload);
            values.AddBytes((byte)TagDictionary.Tag.Hash, HashDigest);
            // The nonce is always written, as eight bytes in machine byte order.
            values.AddBytes((byte)TagDictionary.Tag.NonceReqId, BitConverter.GetBytes(Nonce));

            var payload = values.ToByteArray();
            return new AMAP.Transport.RawMessage(SequenceId, (byte)Type, Convert.ToUInt16(payload.Length))
            { Payload = payload };
        }
    }
}
