/*
 * Tagged request carrying the Upn and CacheVersion values; each instance draws a fresh sequence id
 * when built.
 */
namespace AMAP.Messages
{
    /// <summary>
    /// Asks for the names of the user's certificates together with the card's cache version.
    /// </summary>
    public class CertificateListRequest : EncryptedTaMessage
    {
        public CertificateListRequest()
        {
            Command = AmaMessageType.CertificateListRequest;
            SequenceId = GetUniqueSequenceId();
        }

        public string User { get; set; }
        public byte[] CacheVersion { get; set; }

        public override void FromTaggedValues(TaggedValueList taggedValues)
        {
            // Nothing is required here: a missing tag just leaves the property null, unlike the
            // response, which rejects a missing cache version.
            User = taggedValues.GetUtf8String((byte)TagDictionary.Tag.Upn);
            CacheVersion = taggedValues.GetBytes((byte)TagDictionary.Tag.CacheVersion);
        }

        public override TaggedValueList ToTaggedValues()
        {
            var taggedValues = new TaggedValueList();
            taggedValues.AddUtf8String((byte)TagDictionary.Tag.Upn, User);
            taggedValues.AddBytes((byte)TagDictionary.Tag.CacheVersion, CacheVersion);

            return taggedValues;
        }
    }
}
