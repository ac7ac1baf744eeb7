/*
 * Tagged-value form of a signature request, sent in the encrypted envelope under the
 * SignatureRequest command. On read, the data, certificate name, process name and PIN flag are
 * required. The nonce, hash algorithm and salt length are optional on read. On write, the nonce is
 * always sent, and the other optional values only when set.
 */
using AMAP.Crypto;
using System;

namespace AMAP.Messages
{
    public class SignatureRequestWithTaggedValues : EncryptedTaMessage
    {
        public SignatureRequestWithTaggedValues()
        {
            Command = AmaMessageType.SignatureRequest;
            SequenceId = GetUniqueSequenceId();
        }

        public string HashAlgorithm { get; set; }

        public byte[] Data { get; set; }
        public string CertName { get; set; }
        public string ProcessName { get; set; }
        public bool PinNeeded { get; set; }
        public long Nonce { get; set; }
        public byte[] PssSaltLen { get; set; }

        public override void FromTaggedValues(TaggedValueList taggedValues)
        {
            // A missing algorithm becomes "", so writing the message again leaves the HashAlgo tag
            // out.
            HashAlgorithm = taggedValues.GetUtf8String((byte)TagDictionary.Tag.HashAlgo) ?? "";
            // The salt length stays as raw bytes under the HashLength tag, with no conversion.
            PssSaltLen = taggedValues.GetBytes((byte)TagDictionary.Tag.HashLength);
            Data = taggedValues.GetBytes((byte)TagDictionary.Tag.Hash);
            CertName = taggedValues.GetUtf8String((byte)TagDictionary.Tag.CertName);
            ProcessName = taggedValues.GetUtf8String((byte)TagDictionary.Tag.ProcessName);
            var pinNeeded = taggedValues.GetUtf8String((byte)TagDictionary.Tag.UserInteractionRequired);

            // Without a nonce tag, Nonce keeps its default of 0, and that 0 is still written out
            // by ToTaggedValues.
            if (taggedValues.Contains((byte)TagDictionary.Tag.NonceReqId))
            {
                Nonce = BitConverter.ToInt64(taggedValues.GetBytes((byte)TagDictionary.Tag.NonceReqId), 0);
            }

            if (Data is null || CertName is null || ProcessName is null || pinNeeded is null)
            {
                throw new ArgumentException("missing required values", nameof(taggedValues));
            }

            // Only the exact text "1" sets the flag.
            PinNeeded = pinNeeded == "1";
        }

        public override TaggedValueList ToTaggedValues()
        {
            var taggedValues = new TaggedValueList();
            // An empty algorithm is left out rather than written as an empty string.
            if (!string.IsNullOrEmpty(HashAlgorithm))
            {
                taggedValues.AddUtf8String((byte)TagDictionary.Tag.HashAlgo, HashAlgorithm);
            }
            if (PssSaltLen != null)
            {
                taggedValues.AddBytes((byte)TagDictionary.Tag.HashLength, PssSaltLen);
            }
            taggedValues.AddBytes((byte)TagDictionary.Tag.Hash, Data);
            taggedValues.AddUtf8String((byte)TagDictionary.Tag.CertName, CertName);
            taggedValues.AddUtf8String((byte)TagDictionary.Tag.ProcessName, ProcessName);
            taggedValues.AddUtf8String((byte)TagDictionary.Tag.UserInteractionRequired, PinNeeded ? "1" : "0");
            // The nonce is always written, as eight bytes in machine byte order.
            taggedValues.AddBytes((byte)TagDictionary.Tag.NonceReqId, BitConverter.GetBytes(Nonce));

            return taggedValues;
        }
    }

}
