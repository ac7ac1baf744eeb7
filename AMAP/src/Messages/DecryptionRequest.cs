/*
 * Encodes a decryption command as tagged values for the encrypted envelope. On read, the
 * ciphertext, certificate name, process name and PIN flag are required. The padding name and OAEP
 * label are optional and are written only when present. The nonce travels as eight BitConverter
 * bytes.
 */
using System;

namespace AMAP.Messages
{
    public class DecryptionRequest : EncryptedTaMessage
    {
        public DecryptionRequest()
        {
            Command = AmaMessageType.DecryptionRequest;
            SequenceId = GetUniqueSequenceId();
        }

        public byte[] Ciphertext { get; set; }
        public string CertName { get; set; }
        public string RsaPaddingAlgo { get; set; }
        public byte[] OaepLabel { get; set; }
        public string ProcessName { get; set; }
        public bool PinNeeded { get; set; }
        public long Nonce { get; set; }

        public override void FromTaggedValues(TaggedValueList taggedValues)
        {
            Ciphertext = taggedValues.GetBytes((byte)TagDictionary.Tag.Ciphertext);
            CertName = taggedValues.GetUtf8String((byte)TagDictionary.Tag.CertName);
            ProcessName = taggedValues.GetUtf8String((byte)TagDictionary.Tag.ProcessName);
            RsaPaddingAlgo = taggedValues.GetUtf8String((byte)TagDictionary.Tag.RsaPaddingAlgo);
            OaepLabel = taggedValues.GetBytes((byte)TagDictionary.Tag.OaepLabel);
            var pinNeeded = taggedValues.GetUtf8String((byte)TagDictionary.Tag.UserInteractionRequired);
            // BitConverter.ToInt64 throws if the returned array is null or shorter than eight
            // bytes, and this happens before the required-value check below.
            Nonce = BitConverter.ToInt64(taggedValues.GetBytes((byte)TagDictionary.Tag.NonceReqId), 0);

            // RsaPaddingAlgo and OaepLabel are not part of this check, so a request without them
            // is accepted.
            if (Ciphertext is null || CertName is null || ProcessName is null || pinNeeded is null)
            {
                throw new ArgumentException("missing required values", nameof(taggedValues));
            }

            // Only the exact text "1" sets the flag, so "0" or any other value reads as false.
            PinNeeded = pinNeeded == "1";
        }

        public override TaggedValueList ToTaggedValues()
        {
            var taggedValues = new TaggedValueList();

            taggedValues.AddBytes((byte)TagDictionary.Tag.Ciphertext, Ciphertext);
            taggedValues.AddUtf8String((byte)TagDictionary.Tag.CertName, CertName);
            taggedValues.AddUtf8String((byte)TagDictionary.Tag.ProcessName, ProcessName);
            taggedValues.AddUtf8String((byte)TagDictionary.Tag.UserInteractionRequired, PinNeeded ? "1" : "0");
            // The padding tag is left out when the value is null or empty, rather than written as
            // an empty string.
            if (!string.IsNullOrEmpty(RsaPaddingAlgo))
            {
                taggedValues.AddUtf8String((byte)TagDictionary.Tag.RsaPaddingAlgo, RsaPaddingAlgo);
            }
            // A null or zero-length label is left out entirely, so the reader sees no OaepLabel
            // tag.
            if (OaepLabel != null && OaepLabel.Length != 0)
            {
                taggedValues.AddBytes((byte)TagDictionary.Tag.OaepLabel, OaepLabel);
            }
            // GetBytes uses the machine byte order, so on a little-endian host a nonce of 1
            // becomes 01 00 00 00 00 00 00 00, matching the ToInt64 read.
            taggedValues.AddBytes((byte)TagDictionary.Tag.NonceReqId, BitConverter.GetBytes(Nonce));

            return taggedValues;
        }
    }
}
