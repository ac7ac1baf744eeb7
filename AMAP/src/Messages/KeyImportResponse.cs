/*
 * Returns the certificate name from a key import as a UTF-8 tag in the encrypted envelope.
 */
namespace AMAP.Messages
{
    public class KeyImportResponse : EncryptedTaMessage
    {
        public KeyImportResponse()
        {
            Command = AmaMessageType.KeyImportResponse;
        }

        public string CertName { get; set; }

        public override void FromTaggedValues(TaggedValueList taggedValues)
        {
            // Read without a presence check, so an absent tag leaves whatever the getter returns.
            CertName = taggedValues.GetUtf8String((byte)TagDictionary.Tag.CertName);
        }

        public override TaggedValueList ToTaggedValues()
        {
            var taggedValues = new TaggedValueList();
            taggedValues.AddUtf8String((byte)TagDictionary.Tag.CertName, CertName);

            return taggedValues;
        }
    }
}
