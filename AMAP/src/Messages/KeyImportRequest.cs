/*
 * Carries a wrapped private key for import, along with its public part, inside the encrypted
 * envelope. KeySpec chooses the public part on write: an RSA modulus and exponent for the two RSA
 * values, or an ECC public key for anything else. Reading takes every tag that is present without
 * checking it against KeySpec. PinNeeded travels as "1" or "0".
 */
using System;

namespace AMAP.Messages
{
    public class KeyImportRequest : EncryptedTaMessage
    {
        public KeyImportRequest()
        {
            Command = AmaMessageType.KeyImportRequest;
            SequenceId = GetUniqueSequenceId();
        }

        public string CertName { get; set; }
        public string Upn { get; set; }
        public byte[] WrappedKey { get; set; }
        /// <summary>
        /// Stays 0 after a read when the KeySpec tag is absent, because GetByte yields a nullable
        /// value that is applied only when it HasValue.
        /// </summary>
        public byte KeySpec { get; set; } = 0;
        public byte[] RsaModulus { get; set; }
        public byte[] RsaExponent { get; set; }
        public byte[] EccPublicKey { get; set; }
        public string ProcessName { get; set; }
        public bool PinNeeded { get; set; }

        public override void FromTaggedValues(TaggedValueList taggedValues)
        {
            CertName = taggedValues.GetUtf8String((byte)TagDictionary.Tag.CertName);
            Upn = taggedValues.GetUtf8String((byte)TagDictionary.Tag.Upn);
            WrappedKey = taggedValues.GetBytes((byte)TagDictionary.Tag.WrappedKey);
            var keyspec = taggedValues.GetByte((byte)TagDictionary.Tag.KeySpec);
            if (keyspec.HasValue)
            {
                KeySpec = keyspec.Value;
            }
            // All three public-key fields are read whatever KeySpec says, so the ones that do not
            // apply may be null.
            RsaModulus = taggedValues.GetBytes((byte)TagDictionary.Tag.RsaModulus);
            RsaExponent = taggedValues.GetBytes((byte)TagDictionary.Tag.RsaExponent);
            EccPublicKey = taggedValues.GetBytes((byte)TagDictionary.Tag.PubKey);
            ProcessName = taggedValues.GetUtf8String((byte)TagDictionary.Tag.ProcessName);
            var pinNeededString = taggedValues.GetUtf8String((byte)TagDictionary.Tag.UserInteractionRequired);

            // Only the exact text "1" sets the flag.
            PinNeeded = pinNeededString == "1";
        }

        public override TaggedValueList ToTaggedValues()
        {
            var taggedValues = new TaggedValueList();
            taggedValues.AddUtf8String((byte)TagDictionary.Tag.CertName, CertName);
            taggedValues.AddUtf8String((byte)TagDictionary.Tag.Upn, Upn);
            taggedValues.AddBytes((byte)TagDictionary.Tag.WrappedKey, WrappedKey);
            // KeySpec is always written, even when it is still the default 0.
            taggedValues.AddByte((byte)TagDictionary.Tag.KeySpec, KeySpec);
            // For example, with KeySpec 0 the ECC branch is taken, so a null EccPublicKey throws.
            if (IsRsaKeyType())
            {
                if (RsaModulus == null || RsaExponent == null)
                {
                    throw new ArgumentException("Necessary parameters for RSA key type are missing!");
                }
                taggedValues.AddBytes((byte)TagDictionary.Tag.RsaModulus, RsaModulus);
                taggedValues.AddBytes((byte)TagDictionary.Tag.RsaExponent, RsaExponent);
            }
            else
            {
                if (EccPublicKey == null)
                {
                    throw new ArgumentException("Necessary parameters for ECC key type are missing!");
                }
                taggedValues.AddBytes((byte)TagDictionary.Tag.PubKey, EccPublicKey);
            }
            // ProcessName and the PIN flag are appended after the key material.
            taggedValues.AddUtf8String((byte)TagDictionary.Tag.ProcessName, ProcessName);
            taggedValues.AddUtf8String((byte)TagDictionary.Tag.UserInteractionRequired, PinNeeded ? "1" : "0");

            return taggedValues;
        }

        private bool IsRsaKeyType()
        {
            // object.Equals compares the two boxed bytes by value, so this matches KeySpec against
            // the two RSA values.
            return object.Equals(KeySpec, (byte)KeySpecDictionary.Value.RsaKeyExchange) || object.Equals(KeySpec, (byte)KeySpecDictionary.Value.RsaKeySignature); 
        }
    }
}
