/*
 * Returns a signature and an optional nonce as tagged values inside the encrypted envelope, under
 * the SignatureResponse command.
 */
using System;

namespace AMAP.Messages
{
    public class SignatureResponseWithTaggedValues : EncryptedTaMessage
    {
        public SignatureResponseWithTaggedValues()
        {
            Command = AmaMessageType.SignatureResponse;
        }



        public byte[] Signature { get; set; }
        public long Nonce { get; set; }

        public override void FromTaggedValues(TaggedValueList taggedValues)
        {
            Signature = taggedValues.GetBytes((byte)TagDictionary.Tag.Signature);
            // The nonce is optional on read and stays 0 when its tag is absent.
            if (taggedValues.Contains((byte)TagDictionary.Tag.NonceReqId))
            {
                Nonce = BitConverter.ToInt64(taggedValues.GetBytes((byte)TagDictionary.Tag.NonceReqId), 0);
            }

            // Both a missing and a zero-length signature are rejected.
            if (Signature is null || Signature.Length == 0)
            {
                throw new ArgumentException("No signature", nameof(taggedValues));
            }
        }

        public override TaggedValueList ToTaggedValues()
        {
            var taggedValues = new TaggedValueList();
            taggedValues.AddBytes((byte)TagDictionary.Tag.Signature, Signature);
            // The nonce is always written, so a response read without one is written back with 0.
            taggedValues.AddBytes((byte)TagDictionary.Tag.NonceReqId, BitConverter.GetBytes(Nonce));

            return taggedValues;
        }
    }
}
