/*
 * Tagged request naming a certificate and a process, with a flag for whether user interaction is
 * needed; it draws a fresh sequence id when built.
 */
namespace AMAP.Messages
{
    /// <summary>
    /// Asks to delete the named certificate for a given process.
    /// </summary>
    public class DeleteCertificateRequest : EncryptedTaMessage
    {
        public DeleteCertificateRequest()
        {
            Command = AmaMessageType.DeleteCertificateRequest;
            SequenceId = GetUniqueSequenceId();
        }

        public string CertName { get; set; }
        public string ProcessName { get; set; }
        public bool PinNeeded { get; set; }

        public override void FromTaggedValues(TaggedValueList taggedValues)
        {
            // Missing names are not rejected and simply stay null.
            CertName = taggedValues.GetUtf8String((byte)TagDictionary.Tag.CertName);
            ProcessName = taggedValues.GetUtf8String((byte)TagDictionary.Tag.ProcessName);
            // The flag travels as the text "1" or "0" under UserInteractionRequired, not as a byte
            // like IsAmaCert; any other text or a missing tag reads as false.
            PinNeeded = taggedValues.GetUtf8String((byte)TagDictionary.Tag.UserInteractionRequired) == "1";
        }

        public override TaggedValueList ToTaggedValues()
        {
            var taggedValues = new TaggedValueList();
            taggedValues.AddUtf8String((byte)TagDictionary.Tag.CertName, CertName);
            taggedValues.AddUtf8String((byte)TagDictionary.Tag.ProcessName, ProcessName);
            taggedValues.AddUtf8String((byte)TagDictionary.Tag.UserInteractionRequired, PinNeeded ? "1" : "0");

            return taggedValues;
        }
    }
}
