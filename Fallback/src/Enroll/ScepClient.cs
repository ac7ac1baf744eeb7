/*
 * Control runs in one fixed order: fetch the CA certificate with a GET, make a temporary 2048-bit
 * RSA key and its certificate, wrap the PKCS#10 in an envelope to the CA, sign that with the
 * temporary key and POST it, then check the reply. The CA certificate does two jobs: it is the
 * envelope recipient and the key that verifies the reply. The temporary private key is also used
 * twice, first to sign the request and last to decrypt the issued certificate, so it must live
 * until the method returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Fallback.Exceptions;
using NLog;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;
using AttributeTable = Org.BouncyCastle.Asn1.Cms.AttributeTable;

namespace Fallback.Enroll
{
    /// <summary>
    /// Enrols a PKCS#10 request at a SCEP CA (RFC 8894): fetches the CA certificate, sends the
    /// request encrypted to the CA as PKCSReq and reads the issued certificate from the CertRep.
    /// The request's own key stays in the TPM and only signs, so the SCEP message is signed, and
    /// the answer decrypted, with a temporary software key and self-signed certificate.
    /// </summary>
    public class ScepClient : IScepClient
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// SCEP signed attribute types; the request sets MessageType, TransactionId and
        /// SenderNonce, and the reply is read for PkiStatus and FailInfo.
        /// </summary>
        private static readonly DerObjectIdentifier MessageType = new DerObjectIdentifier("2.16.840.1.113733.1.9.2");
        private static readonly DerObjectIdentifier PkiStatus = new DerObjectIdentifier("2.16.840.1.113733.1.9.3");
        private static readonly DerObjectIdentifier FailInfo = new DerObjectIdentifier("2.16.840.1.113733.1.9.4");
        private static readonly DerObjectIdentifier SenderNonce = new DerObjectIdentifier("2.16.840.1.113733.1.9.5");
        private static readonly DerObjectIdentifier TransactionId = new DerObjectIdentifier("2.16.840.1.113733.1.9.7");

        /// <summary>
        /// Kept as strings because these attributes carry printable strings, and Value hands them
        /// back as text for comparison.
        /// </summary>
        private const string PkcsReq = "19";
        private const string Success = "0";

        /// <summary>
        /// Throws AmaFallbackException when the CA refuses, naming its failInfo as FailureReason.
        /// </summary>
        public byte[] CreateAndSubmitCsrFromPkcs10(string certAuthorityUrl, byte[] pkcs10)
        {
            Log.Debug("Getting CA certificate from " + certAuthorityUrl + "...");
            // A null body makes Send issue a GET, and the body is parsed as a single certificate.
            X509Certificate caCertificate = new X509CertificateParser().ReadCertificate(
                Send(certAuthorityUrl + "?operation=GetCACert", null));

            // This one generator feeds the key pair, the certificate serial and signature, and the
            // sender nonce.
            var random = new SecureRandom();
            var keyGenerator = new RsaKeyPairGenerator();
            keyGenerator.Init(new KeyGenerationParameters(random, 2048));
            AsymmetricCipherKeyPair messageKey = keyGenerator.GenerateKeyPair();
            X509Certificate messageCertificate = CreateSelfSignedCertificate(messageKey, random);

            var enveloper = new CmsEnvelopedDataGenerator();
            enveloper.AddKeyTransRecipient(caCertificate);
            // The PKCS#10 is encrypted with AES-128-CBC under a content key that is transported to
            // the CA certificate's public key, so only the CA can read it.
            CmsEnvelopedData envelope = enveloper.Generate(new CmsProcessableByteArray(pkcs10), CmsEnvelopedGenerator.Aes128Cbc);

            // The transaction id is the temporary certificate's serial in hex (serial 255 gives
            // "ff"), and the nonce is 16 random bytes.
            var attributes = new Asn1EncodableVector(
                new Attribute(MessageType, new DerSet(new DerPrintableString(PkcsReq))),
                new Attribute(TransactionId, new DerSet(new DerPrintableString(messageCertificate.SerialNumber.ToString(16)))),
                new Attribute(SenderNonce, new DerSet(new DerOctetString(SecureRandom.GetNextBytes(random, 16)))));
            var signer = new CmsSignedDataGenerator();
            // The attribute table becomes the signed attributes of a SHA-256 signature; null means
            // no unsigned attributes.
            signer.AddSigner(messageKey.Private, messageCertificate, CmsSignedGenerator.DigestSha256, new AttributeTable(attributes), null);
            // The temporary certificate travels with the message so the CA can check the signature
            // without knowing it beforehand.
            signer.AddCertificates(X509StoreFactory.Create("Certificate/Collection",
                new X509CollectionStoreParameters(new[] { messageCertificate })));
            // True keeps the envelope inside the SignedData rather than leaving it detached.
            CmsSignedData request = signer.Generate(new CmsProcessableByteArray(envelope.GetEncoded()), true);

            Log.Debug("Sending PKCSReq...");
            var response = new CmsSignedData(Send(certAuthorityUrl + "?operation=PKIOperation", request.GetEncoded()));
            // Only the first signer is checked against the CA certificate.
            SignerInformation responseSigner = response.GetSignerInfos().GetSigners().Cast<SignerInformation>().First();
            if (!responseSigner.Verify(caCertificate))
            {
                throw new AmaFallbackException("SCEP response is not signed by the CA.");
            }

            // A missing status gives null, which does not equal "0", so it is handled as a
            // refusal.
            string status = Value(responseSigner.SignedAttributes, PkiStatus);
            if (!string.Equals(Success, status))
            {
                string failInfo = Value(responseSigner.SignedAttributes, FailInfo);
                // The failInfo text is parsed and cast to FailureReason; a number the enum does
                // not define prints as the number itself, and text that is not a number makes
                // int.Parse throw FormatException.
                string reason = failInfo == null ? "none" : ((FailureReason)int.Parse(failInfo)).ToString();
                throw new AmaFallbackException($"SCEP request refused with status {status}, failInfo {reason}.");
            }

            // The signed content of a success reply is another envelope, this time encrypted to
            // the temporary certificate.
            var encryptedReply = new CmsEnvelopedData((byte[])response.SignedContent.GetContent());
            RecipientInformation recipient = encryptedReply.GetRecipientInfos().GetRecipients().Cast<RecipientInformation>().First();
            // Decrypting with the temporary private key yields a SignedData that is used here only
            // for its certificates.
            var certificates = new CmsSignedData(recipient.GetContent(messageKey.Private)).GetCertificates("Collection");
            // GetMatches(null) matches every certificate, and the first one is returned in DER
            // form.
            return certificates.GetMatches(null).Cast<X509Certificate>().First().GetEncoded();
        }

        private static X509Certificate CreateSelfSignedCertificate(AsymmetricCipherKeyPair key, SecureRandom random)
        {
            var name = new X509Name("CN=SCEP request signer");
            var generator = new X509V3CertificateGenerator();
            // A random 64-bit serial, which the request also reuses as its transaction id.
            generator.SetSerialNumber(new BigInteger(64, random));
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            // The validity runs from one hour ago to one day ahead, so a CA clock a little behind
            // does not see it as not yet valid.
            generator.SetNotBefore(DateTime.UtcNow.AddHours(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(1));
            generator.SetPublicKey(key.Public);
            return generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", key.Private, random));
        }

        private static string Value(AttributeTable attributes, DerObjectIdentifier type)
        {
            // Yields null when the table or attribute is missing or its first value is not a
            // string type; any later values are ignored.
            return (attributes?[type]?.AttrValues[0] as IAsn1String)?.GetString();
        }

        /// <summary>
        /// GET without a body, else POST of a SCEP message; returns the response body.
        /// </summary>
        private static byte[] Send(string uri, byte[] message)
        {
            WebRequest request = WebRequest.Create(uri);
            if (message != null)
            {
                request.Method = "POST";
                request.ContentType = "application/x-pki-message";
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(message, 0, message.Length);
                }
            }

            using (WebResponse response = request.GetResponse())
            using (var body = new MemoryStream())
            {
                // The whole response body is buffered before it is returned.
                response.GetResponseStream().CopyTo(body);
                return body.ToArray();
            }
        }
    }
}
