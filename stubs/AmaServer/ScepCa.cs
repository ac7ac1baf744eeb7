// Stand-in for the SCEP certificate authority behind the AMA/GARTARO server (RFC 8894): a CA with
// its own key that answers PKCSReq messages with a CertRep.
using System;
using System.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;
using AttributeTable = Org.BouncyCastle.Asn1.Cms.AttributeTable;

namespace AmaServer
{
    /// <summary>
    /// Issues the requested certificate (subject and key from the PKCS#10, the UPN in its subject
    /// alternative name) when the challenge password is the user's OTP; else answers FAILURE with
    /// failInfo badRequest (2), or badMessageCheck (1) for a signature that does not verify.
    /// </summary>
    public class ScepCa
    {
        private static readonly DerObjectIdentifier MessageType = new DerObjectIdentifier("2.16.840.1.113733.1.9.2");
        private static readonly DerObjectIdentifier PkiStatus = new DerObjectIdentifier("2.16.840.1.113733.1.9.3");
        private static readonly DerObjectIdentifier FailInfo = new DerObjectIdentifier("2.16.840.1.113733.1.9.4");
        private static readonly DerObjectIdentifier SenderNonce = new DerObjectIdentifier("2.16.840.1.113733.1.9.5");
        private static readonly DerObjectIdentifier RecipientNonce = new DerObjectIdentifier("2.16.840.1.113733.1.9.6");
        private static readonly DerObjectIdentifier TransactionId = new DerObjectIdentifier("2.16.840.1.113733.1.9.7");
        private static readonly DerObjectIdentifier UpnOid = new DerObjectIdentifier("1.3.6.1.4.1.311.20.2.3");

        private readonly SecureRandom random = new SecureRandom();
        private readonly AsymmetricCipherKeyPair key;

        public ScepCa()
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(random, 2048));
            key = generator.GenerateKeyPair();
            var name = new X509Name("CN=AmaServer stand-in CA");
            Certificate = Issue(name, key.Public, 3650, X509Extensions.BasicConstraints, true, new BasicConstraints(true));
        }

        public X509Certificate Certificate { get; }

        /// <summary>
        /// Answers a PKCSReq; isOtpOf(upn, challengePassword) decides whether to issue.
        /// </summary>
        public byte[] PkiOperation(byte[] message, Func<string, string, bool> isOtpOf)
        {
            var request = new CmsSignedData(message);
            SignerInformation signer = request.GetSignerInfos().GetSigners().Cast<SignerInformation>().First();
            X509Certificate requester = request.GetCertificates("Collection").GetMatches(signer.SignerID).Cast<X509Certificate>().First();
            AttributeTable attributes = signer.SignedAttributes;
            Asn1Encodable transactionId = attributes[TransactionId].AttrValues[0];
            Asn1Encodable nonce = attributes[SenderNonce].AttrValues[0];

            var envelope = new CmsEnvelopedData((byte[])request.SignedContent.GetContent());
            byte[] csrBytes = envelope.GetRecipientInfos().GetRecipients().Cast<RecipientInformation>().First().GetContent(key.Private);
            var csr = new Pkcs10CertificationRequest(csrBytes);
            if (!signer.Verify(requester) || !csr.Verify())
            {
                Console.WriteLine("Refused request: signature does not verify");
                return CertRep("2", "1", new byte[0], transactionId, nonce);
            }

            string password = null;
            X509Extension alternativeNames = null;
            foreach (Asn1Encodable encodable in csr.GetCertificationRequestInfo().Attributes)
            {
                var attribute = AttributePkcs.GetInstance(encodable);
                if (attribute.AttrType.Equals(PkcsObjectIdentifiers.Pkcs9AtChallengePassword))
                {
                    password = ((IAsn1String)attribute.AttrValues[0]).GetString();
                }
                else if (attribute.AttrType.Equals(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest))
                {
                    alternativeNames = X509Extensions.GetInstance(attribute.AttrValues[0]).GetExtension(X509Extensions.SubjectAlternativeName);
                }
            }

            string upn = alternativeNames == null ? null : GetUpn(alternativeNames);
            if (upn == null || !isOtpOf(upn, password))
            {
                Console.WriteLine("Refused request of " + upn + ": challenge password is not the OTP handed out");
                return CertRep("2", "2", new byte[0], transactionId, nonce);
            }

            X509Certificate issued = Issue(csr.GetCertificationRequestInfo().Subject, csr.GetPublicKey(), 365,
                X509Extensions.SubjectAlternativeName, false, alternativeNames.GetParsedValue());
            Console.WriteLine("Issued certificate " + issued.SerialNumber.ToString(16) + " to " + issued.SubjectDN + ", SAN UPN " + upn);

            var certificates = new CmsSignedDataGenerator();
            certificates.AddCertificates(X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(new[] { issued })));
            var enveloper = new CmsEnvelopedDataGenerator();
            enveloper.AddKeyTransRecipient(requester);
            CmsEnvelopedData reply = enveloper.Generate(new CmsProcessableByteArray(certificates.Generate(null, false).GetEncoded()),
                CmsEnvelopedGenerator.Aes128Cbc);
            return CertRep("0", null, reply.GetEncoded(), transactionId, nonce);
        }

        private static string GetUpn(X509Extension alternativeNames)
        {
            foreach (GeneralName name in GeneralNames.GetInstance(alternativeNames.GetParsedValue()).GetNames())
            {
                var otherName = name.TagNo == GeneralName.OtherName ? Asn1Sequence.GetInstance(name.Name) : null;
                if (otherName != null && UpnOid.Equals(otherName[0]))
                {
                    return ((IAsn1String)Asn1TaggedObject.GetInstance(otherName[1]).GetObject()).GetString();
                }
            }
            return null;
        }

        /// <summary>
        /// Signed by the CA key; without a CA certificate yet, the certificate is self-issued.
        /// </summary>
        private X509Certificate Issue(X509Name subject, AsymmetricKeyParameter publicKey, int days,
            DerObjectIdentifier extension, bool critical, Asn1Encodable value)
        {
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(new BigInteger(64, random));
            generator.SetIssuerDN(Certificate?.SubjectDN ?? subject);
            generator.SetSubjectDN(subject);
            generator.SetNotBefore(DateTime.UtcNow.AddMinutes(-5));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(days));
            generator.SetPublicKey(publicKey);
            generator.AddExtension(extension, critical, value);
            return generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", key.Private, random));
        }

        private byte[] CertRep(string status, string failInfo, byte[] content, Asn1Encodable transactionId, Asn1Encodable nonce)
        {
            var attributes = new Asn1EncodableVector(
                new Attribute(MessageType, new DerSet(new DerPrintableString("3"))),
                new Attribute(PkiStatus, new DerSet(new DerPrintableString(status))),
                new Attribute(TransactionId, new DerSet(transactionId)),
                new Attribute(RecipientNonce, new DerSet(nonce)),
                new Attribute(SenderNonce, new DerSet(new DerOctetString(SecureRandom.GetNextBytes(random, 16)))));
            if (failInfo != null)
            {
                attributes.Add(new Attribute(FailInfo, new DerSet(new DerPrintableString(failInfo))));
            }

            var generator = new CmsSignedDataGenerator();
            generator.AddSigner(key.Private, Certificate, CmsSignedGenerator.DigestSha256, new AttributeTable(attributes), null);
            return generator.Generate(new CmsProcessableByteArray(content), true).GetEncoded();
        }
    }
}
