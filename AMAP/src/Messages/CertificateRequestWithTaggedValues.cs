/*
 * Tagged counterpart of CertificateRequest, chosen by the factory from the Command tag, carrying
 * only the certificate name.
 */
using System;

namespace AMAP.Messages
{
    /// <summary>
    /// Tagged request for the certificate with the given name.
    /// </summary>
    public class CertificateRequestWithTaggedValues : EncryptedTaMessage
    {
        public CertificateRequestWithTaggedValues()
        {
            Command = AmaMessageType.CertificateRequest;
            // Like the other requests it draws a new sequence id; the reply classes shown do not.
            SequenceId = GetUniqueSequenceId();
        }

        public string CertName { get; set; }

        public override void FromTaggedValues(TaggedValueList taggedValues)
        {
            CertName = taggedValues.GetUtf8String((byte)TagDictionary.Tag.CertName);

            // CertName is the one required value. Without the tag, parsing throws
            // ArgumentException, while an empty string passes.
            if (CertName is null)
            {
                throw new ArgumentException("missing required values", nameof(taggedValues));
            }
        }

        public override TaggedValueList ToTaggedValues()
        {
            var taggedValues = new TaggedValueList();
            taggedValues.AddUtf8String((byte)TagDictionary.Tag.CertName, CertName);

            return taggedValues;
        }
    }
}
