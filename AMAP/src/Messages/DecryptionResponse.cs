/*
 * Carries the decrypted bytes back with the nonce that matches them to their request, encoded as
 * tagged values in the encrypted envelope.
 */
using System;

namespace AMAP.Messages
{
    public class DecryptionResponse : EncryptedTaMessage
    {
        public DecryptionResponse()
        {
            Command = AmaMessageType.DecryptionResponse;
        }

        public byte[] Plaintext { get; set; }
        public long Nonce { get; set; }

        public override void FromTaggedValues(TaggedValueList taggedValues)
        {
            Plaintext = taggedValues.GetBytes((byte)TagDictionary.Tag.Plaintext);
            // The nonce is decoded first and throws if its bytes are null or fewer than eight,
            // before the plaintext check runs.
            Nonce = BitConverter.ToInt64(taggedValues.GetBytes((byte)TagDictionary.Tag.NonceReqId), 0);

            // Only a null plaintext is rejected, so a zero-length result is accepted.
            if (Plaintext is null)
            {
                throw new ArgumentException("missing required values", nameof(taggedValues));
            }
        }

        public override TaggedValueList ToTaggedValues()
        {
            var taggedValues = new TaggedValueList();

            taggedValues.AddBytes((byte)TagDictionary.Tag.Plaintext, Plaintext);
            taggedValues.AddBytes((byte)TagDictionary.Tag.NonceReqId, BitConverter.GetBytes(Nonce));

            return taggedValues;
        }
    }
}
