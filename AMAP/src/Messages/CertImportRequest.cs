/*
 * Carries a certificate import command inside the encrypted tagged-value envelope. The constructor
 * sets Command and draws a fresh sequence id, and the two overrides map the four properties to and
 * from tags. PinNeeded travels as the UTF-8 text "1" or "0".
 */
namespace AMAP.Messages
{
    public class CertImportRequest : EncryptedTaMessage
    {
        public CertImportRequest()
        {
            Command = AmaMessageType.CertImportRequest;
            SequenceId = GetUniqueSequenceId();
        }

        public string CertName { get; set; }
        public byte[] Certificate { get; set; }
        public string ProcessName { get; set; }
        public bool PinNeeded { get; set; }

        /// <summary>
        /// Values are read without any presence check, so whatever the getters return for an absent
        /// tag is stored as is.
        /// </summary>
        public override void FromTaggedValues(TaggedValueList taggedValues)
        {
            CertName = taggedValues.GetUtf8String((byte)TagDictionary.Tag.CertName);
            Certificate = taggedValues.GetBytes((byte)TagDictionary.Tag.Certificate);
            ProcessName = taggedValues.GetUtf8String((byte)TagDictionary.Tag.ProcessName);
            var pinNeededString = taggedValues.GetUtf8String((byte)TagDictionary.Tag.UserInteractionRequired);

            // Any text other than exactly "1", including a missing value, reads as false.
            PinNeeded = pinNeededString == "1";
        }

        public override TaggedValueList ToTaggedValues()
        {
            var taggedValues = new TaggedValueList();
            taggedValues.AddUtf8String((byte) TagDictionary.Tag.CertName, CertName);
            taggedValues.AddBytes((byte) TagDictionary.Tag.Certificate, Certificate);
            taggedValues.AddUtf8String((byte) TagDictionary.Tag.ProcessName, ProcessName);
            taggedValues.AddUtf8String((byte)TagDictionary.Tag.UserInteractionRequired, PinNeeded ? "1" : "0");

            return taggedValues;
        }
    }
}
