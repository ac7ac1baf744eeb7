// Part of the stand-in for the smartphone (see Program.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Phone
{
    /// <summary>
    /// The phone's virtual card: its certificates by name, the keys of those it made itself, and
    /// the cache version that changes with every import or deletion.
    /// </summary>
    public class Card
    {
        private const byte AT_KEYEXCHANGE = 1;

        private static readonly DerObjectIdentifier UpnOid = new DerObjectIdentifier("1.3.6.1.4.1.311.20.2.3");

        private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
        private int cacheVersion = 1;

        /// <summary>
        /// Makes an RSA key and a self-signed certificate for the UPN, named by its serial number.
        /// </summary>
        public Card(string upn)
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair keyPair = generator.GenerateKeyPair();

            var certificateGenerator = new X509V3CertificateGenerator();
            BigInteger serial = BigInteger.ProbablePrime(64, new SecureRandom());
            var subject = new X509Name("CN=" + upn);
            certificateGenerator.SetSerialNumber(serial);
            certificateGenerator.SetIssuerDN(subject);
            certificateGenerator.SetSubjectDN(subject);
            certificateGenerator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            certificateGenerator.SetNotAfter(DateTime.UtcNow.AddYears(1));
            certificateGenerator.SetPublicKey(keyPair.Public);
            certificateGenerator.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(
                new GeneralName(GeneralName.OtherName, new DerSequence(UpnOid, new DerTaggedObject(true, 0, new DerUtf8String(upn))))));
            X509Certificate certificate = certificateGenerator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keyPair.Private));

            LoginCertificateName = serial.ToString(16);
            entries[LoginCertificateName] = new Entry
                { Certificate = certificate.GetEncoded(), PrivateKey = keyPair.Private, IsAmaCert = true, KeySpec = AT_KEYEXCHANGE };
        }

        public string LoginCertificateName { get; }

        public byte[] CacheVersion => BitConverter.GetBytes(cacheVersion);

        public List<string> CertificateNames => entries.Keys.ToList();

        public Entry Get(string name)
        {
            return entries.TryGetValue(name, out var entry) ? entry : throw new KeyNotFoundException("No certificate " + name);
        }

        public void Put(string name, Entry entry)
        {
            entries[name] = entry;
            cacheVersion++;
        }

        public void Delete(string name)
        {
            Get(name);
            entries.Remove(name);
            cacheVersion++;
        }

        /// <summary>
        /// Signs a digest: RSA-PSS when a salt length is given, else PKCS#1 v1.5 over the digest
        /// info of the named hash (raw PKCS#1 padding without one).
        /// </summary>
        public byte[] Sign(string name, byte[] digest, string hashAlgorithm, byte[] pssSaltLength)
        {
            ICipherParameters key = Get(name).PrivateKey;
            if (pssSaltLength != null)
            {
                IDigest hash = DigestUtilities.GetDigest(hashAlgorithm);
                var pss = PssSigner.CreateRawSigner(new RsaBlindedEngine(), hash, hash, BitConverter.ToInt32(pssSaltLength.Concat(new byte[4]).ToArray(), 0), PssSigner.TrailerImplicit);
                pss.Init(true, key);
                pss.BlockUpdate(digest, 0, digest.Length);
                return pss.GenerateSignature();
            }

            byte[] block = string.IsNullOrEmpty(hashAlgorithm)
                ? digest
                : new DigestInfo(new AlgorithmIdentifier(DigestUtilities.GetObjectIdentifier(hashAlgorithm), DerNull.Instance), digest).GetDerEncoded();
            var rsa = new Pkcs1Encoding(new RsaBlindedEngine());
            rsa.Init(true, key);
            return rsa.ProcessBlock(block, 0, block.Length);
        }

        /// <summary>
        /// RSA decryption with OAEP (SHA-1, the given label) when the padding names it, else PKCS#1.
        /// </summary>
        public byte[] Decrypt(string name, byte[] ciphertext, string padding, byte[] oaepLabel)
        {
            IAsymmetricBlockCipher rsa = padding != null && padding.IndexOf("OAEP", StringComparison.OrdinalIgnoreCase) >= 0
                ? new OaepEncoding(new RsaBlindedEngine(), new Sha1Digest(), oaepLabel)
                : (IAsymmetricBlockCipher)new Pkcs1Encoding(new RsaBlindedEngine());
            rsa.Init(false, Get(name).PrivateKey);
            return rsa.ProcessBlock(ciphertext, 0, ciphertext.Length);
        }

        public class Entry
        {
            public byte[] Certificate { get; set; }
            public ICipherParameters PrivateKey { get; set; }
            public byte[] WrappedKey { get; set; }
            public bool IsAmaCert { get; set; }
            public byte? KeySpec { get; set; }
        }
    }
}
