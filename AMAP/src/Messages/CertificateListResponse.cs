/*
 * Tagged reply holding a required cache version and an optional list of certificate names joined
 * into one '|' separated string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AMAP.Messages
{
    /// <summary>
    /// Reply with the card's cache version and the certificate names, which travel as one text
    /// separated by '|'; without the list tag CertificateNames stays null.
    /// </summary>
    public class CertificateListResponse : EncryptedTaMessage
    {
        public CertificateListResponse()
        {
            // No sequence id is drawn here, so SequenceId stays 0 until set.
            Command = AmaMessageType.CertificateListResponse;
        }

        public byte[] CacheVersion { get; set; }
        public List<string> CertificateNames { get; set; }

        public override void FromTaggedValues(TaggedValueList taggedValues)
        {
            CacheVersion = taggedValues.GetBytes((byte)TagDictionary.Tag.CacheVersion);
            // Empty entries are dropped, so "a||b|" reads back as [a, b]. A name that itself
            // contains '|' would come back split in two.
            CertificateNames = taggedValues.GetUtf8String((byte)TagDictionary.Tag.CertificateList)?
                .Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            // The check runs after both reads, so a missing cache version throws even when a list
            // was present.
            if (CacheVersion is null)
            {
                throw new ArgumentException("missing required values", nameof(taggedValues));
            }
        }

        public override TaggedValueList ToTaggedValues()
        {
            var taggedValues = new TaggedValueList();
            taggedValues.AddBytes((byte)TagDictionary.Tag.CacheVersion, CacheVersion);
            if (CertificateNames != null)
            {
                taggedValues.AddUtf8String((byte)TagDictionary.Tag.CertificateList, string.Join("|", CertificateNames));
            }

            return taggedValues;
        }
    }
}
