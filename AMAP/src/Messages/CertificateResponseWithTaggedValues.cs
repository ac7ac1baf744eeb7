/*
 * Tagged reply carrying the certificate, an is-AMA flag stored as byte 1 or 0, and an optional key
 * spec byte; only the certificate is required.
 */
using System;

namespace AMAP.Messages
{
    /// <summary>
    /// Reply with the certificate, whether the phone made it itself and, when known, its key spec.
    /// </summary>
    public class CertificateResponseWithTaggedValues : EncryptedTaMessage
    {
        public CertificateResponseWithTaggedValues()
        {
            // No sequence id is drawn, so SequenceId stays 0 until set.
            Command = AmaMessageType.CertificateResponse;
        }

        public byte[] Certificate { get; set; }
        public bool IsAmaCert { get; set; }
        public byte? KeySpec { get; set; }

        public override void FromTaggedValues(TaggedValueList taggedValues)
        {
            Certificate = taggedValues.GetBytes((byte)TagDictionary.Tag.Certificate);
            // Only the exact byte 1 means true; a missing tag or any other value gives false.
            IsAmaCert = taggedValues.GetByte((byte)TagDictionary.Tag.IsAmaCert) == 1;
            // KeySpec stays null when the tag is absent, and ToTaggedValues then leaves the tag
            // out, so absence survives a round trip.
            KeySpec = taggedValues.GetByte((byte)TagDictionary.Tag.KeySpec);

            if (Certificate is null)
            {
                throw new ArgumentException("missing required values", nameof(taggedValues));
            }
        }

        public override TaggedValueList ToTaggedValues()
        {
            var taggedValues = new TaggedValueList();
            taggedValues.AddBytes((byte)TagDictionary.Tag.Certificate, Certificate);
            taggedValues.AddByte((byte)TagDictionary.Tag.IsAmaCert, (byte)(IsAmaCert ? 1 : 0));
            if (KeySpec.HasValue)
            {
                taggedValues.AddByte((byte)TagDictionary.Tag.KeySpec, KeySpec.Value);
            }

            return taggedValues;
        }
    }
}
