using System.Security.Cryptography;
using Fallback.TPM;
using NLog;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.X509;

namespace Fallback.Enroll
{
    /// <summary>
    /// Builds the certificate request for a user's new key, which the key storage creates and
    /// signs with: subject from the common name, the UPN as subject alternative name and the OTP
    /// as challenge password.
    /// </summary>
    public class Pkcs10Builder : IPkcs10Builder
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Microsoft's user principal name, an otherName of the subject alternative name.
        /// </summary>
        private static readonly DerObjectIdentifier UpnOid = new DerObjectIdentifier("1.3.6.1.4.1.311.20.2.3");

        private readonly IKeyStorage keyStorage;

        public Pkcs10Builder(IKeyStorage keyStorage)
        {
            this.keyStorage = keyStorage;
        }

        /// <summary>
        /// A null common name gives the subject CN=upn. The common name is a distinguished name in
        /// .NET's order, most specific part first (e.g. "CN=Alice, O=Corp").
        /// </summary>
        public byte[] BuildPkcs10(string commonname, string upn, string otp, byte[] keyProtectionOtp)
        {
            Log.Debug("Creating key pair for " + upn + "...");
            RSAParameters publicKey = keyStorage.CreateNewKeyPair(upn, keyProtectionOtp).ExportParameters(false);
            var subjectPublicKey = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(
                new RsaKeyParameters(false, new BigInteger(1, publicKey.Modulus), new BigInteger(1, publicKey.Exponent)));

            var subject = new X509Name(true, commonname ?? "CN=" + upn);

            var upnName = new GeneralName(GeneralName.OtherName,
                new DerSequence(UpnOid, new DerTaggedObject(true, 0, new DerUtf8String(upn))));
            var extensions = new X509ExtensionsGenerator();
            extensions.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(upnName));

            var attributes = new DerSet(
                new AttributePkcs(PkcsObjectIdentifiers.Pkcs9AtChallengePassword, new DerSet(new DerPrintableString(otp))),
                new AttributePkcs(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest, new DerSet(extensions.Generate())));

            var requestInfo = new CertificationRequestInfo(subject, subjectPublicKey, attributes);
            byte[] signature = keyStorage.Sign(requestInfo.GetDerEncoded(), "SHA256", upn, keyProtectionOtp);

            var request = new CertificationRequest(requestInfo,
                new AlgorithmIdentifier(PkcsObjectIdentifiers.Sha256WithRsaEncryption, DerNull.Instance),
                new DerBitString(signature));
            return request.GetDerEncoded();
        }
    }
}
