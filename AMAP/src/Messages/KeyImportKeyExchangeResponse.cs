/*
 * Returns the peer's public ECDH key under the PubKey tag in the encrypted envelope. Its
 * constructor draws no sequence id.
 */
using System;

namespace AMAP.Messages
{
    public class KeyImportKeyExchangeResponse : EncryptedTaMessage
    {
        public KeyImportKeyExchangeResponse()
        {
            Command = AmaMessageType.KeyImportKeyExchangeResponse;
        }

        public byte[] PublicEcdhKey { get; set; }

        public override void FromTaggedValues(TaggedValueList taggedValues)
        {
            PublicEcdhKey = taggedValues.GetBytes((byte)TagDictionary.Tag.PubKey);

            // The key is the only value, so a response without it is rejected.
            if (PublicEcdhKey is null)
            {
                throw new ArgumentException("missing required values", nameof(taggedValues));
            }
        }

        public override TaggedValueList ToTaggedValues()
        {
            var taggedValues = new TaggedValueList();

            taggedValues.AddBytes((byte)TagDictionary.Tag.PubKey, PublicEcdhKey);

            return taggedValues;
        }
    }
}
