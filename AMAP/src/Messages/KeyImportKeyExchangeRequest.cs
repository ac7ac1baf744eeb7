/*
 * Sends a public ECDH key as raw bytes under the PubKey tag inside the encrypted envelope. This is
 * the first step of a key import, and the constructor draws a fresh sequence id.
 */
using System;

namespace AMAP.Messages
{
    public class KeyImportKeyExchangeRequest : EncryptedTaMessage
    {
        public KeyImportKeyExchangeRequest()
        {
            Command = AmaMessageType.KeyImportKeyExchangeRequest;
            SequenceId = GetUniqueSequenceId();
        }

        public byte[] PublicEcdhKey { get; set; }
 
        public override void FromTaggedValues(TaggedValueList taggedValues)
        {
            PublicEcdhKey = taggedValues.GetBytes((byte)TagDictionary.Tag.PubKey);

            // The key is the only value, so a request without it is rejected.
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
