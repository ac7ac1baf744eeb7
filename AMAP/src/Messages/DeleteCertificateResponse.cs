namespace AMAP.Messages
{
    /// <summary>
    /// Reply naming the deleted certificate; CertName is null if the tag is absent.
    /// </summary>
    public class DeleteCertificateResponse : EncryptedTaMessage
    {
        public DeleteCertificateResponse()
        {
            Command = AmaMessageType.DeleteCertificateResponse;
        }

        public string CertName { get; set; }

        public override void FromTaggedValues(TaggedValueList taggedValues)
        {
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
