using System;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace AMAP.Crypto
{
    /// <summary>
    /// Elliptic curve Diffie-Hellman on P-256; public keys travel as base64 coded uncompressed
    /// points (0x04, X, Y).
    /// </summary>
    public static class EcdhKeyAgreement
    {
        private static readonly X9ECParameters Curve = SecNamedCurves.GetByName("secp256r1");
        private static readonly ECDomainParameters Domain =
            new ECDomainParameters(Curve.Curve, Curve.G, Curve.N, Curve.H, Curve.GetSeed());

        public static AsymmetricCipherKeyPair GenerateKeyPair()
        {
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(Domain, new SecureRandom()));
            return generator.GenerateKeyPair();
        }

        public static string PublicKeyAsBase64(AsymmetricCipherKeyPair keyPair)
        {
            return Convert.ToBase64String(((ECPublicKeyParameters)keyPair.Public).Q.GetEncoded(false));
        }

        /// <summary>
        /// The shared secret is the X coordinate of the common point, 32 bytes long.
        /// </summary>
        public static byte[] CalculateSharedSecret(AsymmetricCipherKeyPair keyPair, string otherPartyBase64PubKey)
        {
            var point = Curve.Curve.DecodePoint(Convert.FromBase64String(otherPartyBase64PubKey));
            var agreement = new ECDHBasicAgreement();
            agreement.Init(keyPair.Private);
            return agreement.CalculateAgreement(new ECPublicKeyParameters(point, Domain))
                .ToByteArrayUnsigned();
        }
    }
}
