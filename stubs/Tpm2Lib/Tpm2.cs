// Stand-in for the TPM 2.0 chip and its library Tpm2Lib (package Microsoft.TSS, not served here):
// a software TPM. Each device keeps a secret seed in a file under the common application data
// folder (like a TPM keeps its seeds) and the objects loaded through one connection. Primary keys
// are derived from the seed and their template; child keys are really generated; auth values are
// checked on use; private blobs are encrypted and integrity-protected under their parent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace Tpm2Lib
{
    /// <summary>
    /// A handle to a loaded object, with the auth value the library presents for it.
    /// </summary>
    public class TpmHandle
    {
        public uint handle;

        public byte[] Auth;

        public TpmHandle(uint handle) { this.handle = handle; }

        public TpmHandle SetAuth(byte[] authValue)
        {
            Auth = authValue;
            return this;
        }

        public static implicit operator TpmHandle(TpmRh hierarchy) { return new TpmHandle((uint)hierarchy); }
    }

    /// <summary>
    /// A digest together with the hash algorithm that made it.
    /// </summary>
    public class TpmHash
    {
        public TpmAlgId HashAlg;
        public byte[] digest;

        public static TpmHash FromData(TpmAlgId hashAlg, byte[] data)
        {
            return new TpmHash { HashAlg = hashAlg, digest = DigestUtilities.CalculateDigest(HashName(hashAlg), data) };
        }

        internal static string HashName(TpmAlgId hashAlg)
        {
            return hashAlg == TpmAlgId.Sha1 ? "SHA1" : hashAlg.ToString().ToUpperInvariant();
        }
    }

    /// <summary>
    /// A TPM. The seed file named by StateName survives restarts; loaded objects live as long as
    /// the connection.
    /// </summary>
    public abstract class Tpm2Device : IDisposable
    {
        internal byte[] Seed;
        internal readonly Dictionary<uint, TpmObject> Objects = new Dictionary<uint, TpmObject>();
        internal uint NextHandle = 0x80000000;

        protected abstract string StateName { get; }

        public void Connect()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tpm2Lib");
            string seedFile = Path.Combine(folder, StateName + ".seed");
            if (!File.Exists(seedFile))
            {
                Directory.CreateDirectory(folder);
                var seed = new byte[32];
                RandomNumberGenerator.Create().GetBytes(seed);
                File.WriteAllBytes(seedFile, seed);
            }
            Seed = File.ReadAllBytes(seedFile);
        }

        /// <summary>
        /// Power loss: every loaded object is gone, the seeds stay.
        /// </summary>
        public void PowerCycle() { Objects.Clear(); }

        public void Dispose() { Objects.Clear(); }
    }

    /// <summary>
    /// The machine's TPM as the Windows TPM Base Services offer it.
    /// </summary>
    public class TbsDevice : Tpm2Device
    {
        protected override string StateName => "tbs";
    }

    /// <summary>
    /// The TPM simulator reached over TCP; here it runs in-process, host and port name its state.
    /// </summary>
    public class TcpTpmDevice : Tpm2Device
    {
        private readonly string host;
        private readonly int port;

        public TcpTpmDevice(string host, int port)
        {
            this.host = host;
            this.port = port;
        }

        protected override string StateName => "simulator-" + host + "-" + port;
    }

    /// <summary>
    /// A loaded object: its public area, auth value, the storage secret that protects its children
    /// and, for an RSA key, its private key.
    /// </summary>
    internal class TpmObject
    {
        public TpmPublic Public;
        public byte[] Auth;
        public byte[] StorageSecret;
        public RsaPrivateCrtKeyParameters Key;
    }

    /// <summary>
    /// The TPM commands, run against the device's state.
    /// </summary>
    public class Tpm2 : IDisposable
    {
        private readonly Tpm2Device device;
        private byte[] nextAuth;

        public Tpm2(Tpm2Device device) { this.device = device; }

        /// <summary>
        /// Uses the given auth value for the first handle of the next command.
        /// </summary>
        public Tpm2 this[byte[] authValue]
        {
            get
            {
                nextAuth = authValue;
                return this;
            }
        }

        public Tpm2Device _GetUnderlyingDevice() { return device; }

        public void Startup(Su startupType) { }

        public void Dispose() { device.Dispose(); }

        public void FlushContext(TpmHandle handle) { device.Objects.Remove(handle.handle); }

        /// <summary>
        /// Derives the primary key from the seed, the hierarchy and the template, so the same
        /// template gives the same key every time. Only ECC storage keys are derived.
        /// </summary>
        public TpmHandle CreatePrimary(TpmHandle hierarchy, SensitiveCreate inSensitive, TpmPublic inPublic,
            byte[] outsideInfo, PcrSelection[] creationPcr, out TpmPublic outPublic, out CreationData creationData,
            out byte[] creationHash, out TkCreation creationTicket)
        {
            byte[] template = BitConverter.GetBytes(hierarchy.handle).Concat(inPublic.GetTpmRepresentation()).ToArray();
            byte[] secret = Hmac(device.Seed, template);

            var curve = NistNamedCurves.GetByName("P-256");
            var d = new BigInteger(1, Hmac(secret, Encoding.ASCII.GetBytes("ECC"))).Mod(curve.N.Subtract(BigInteger.One)).Add(BigInteger.One);
            var q = curve.G.Multiply(d).Normalize();
            outPublic = new TpmPublic(inPublic.nameAlg, inPublic.objectAttributes, inPublic.authPolicy, inPublic.parameters,
                new EccPoint(q.AffineXCoord.GetEncoded(), q.AffineYCoord.GetEncoded()));

            creationData = new CreationData();
            creationHash = new byte[0];
            creationTicket = new TkCreation();
            return Add(new TpmObject { Public = outPublic, Auth = inSensitive.userAuth, StorageSecret = secret })
                .SetAuth(inSensitive.userAuth);
        }

        /// <summary>
        /// Generates an RSA key under the parent and returns its private blob.
        /// </summary>
        public TpmPrivate Create(TpmHandle parentHandle, SensitiveCreate inSensitive, TpmPublic inPublic,
            byte[] outsideInfo, PcrSelection[] creationPcr, out TpmPublic outPublic, out CreationData creationData,
            out byte[] creationHash, out TkCreation creationTicket)
        {
            TpmObject parent = Authorize(parentHandle);
            var parms = (RsaParms)inPublic.parameters;
            var exponent = BigInteger.ValueOf(parms.exponent == 0 ? 65537 : parms.exponent);
            var generator = new RsaKeyPairGenerator();
            generator.Init(new RsaKeyGenerationParameters(exponent, new SecureRandom(), parms.keyBits, 80));
            var key = (RsaPrivateCrtKeyParameters)generator.GenerateKeyPair().Private;

            outPublic = new TpmPublic(inPublic.nameAlg, inPublic.objectAttributes, inPublic.authPolicy, parms,
                new Tpm2bPublicKeyRsa(key.Modulus.ToByteArrayUnsigned()));
            creationData = new CreationData();
            creationHash = new byte[0];
            creationTicket = new TkCreation();
            return Wrap(parent, outPublic, inSensitive.userAuth, key.P);
        }

        /// <summary>
        /// Loads a key from its blobs; fails with TPM_RC_INTEGRITY when the blobs were not made
        /// under this parent or do not belong together.
        /// </summary>
        public TpmHandle Load(TpmHandle parentHandle, TpmPrivate inPrivate, TpmPublic inPublic)
        {
            TpmObject parent = Authorize(parentHandle);
            byte[] name = Name(inPublic);
            byte[] blob = inPrivate.buffer;
            byte[] integrity = blob.Take(32).ToArray();
            byte[] encrypted = blob.Skip(32).ToArray();
            if (!integrity.SequenceEqual(Hmac(Derive(parent, "INTEGRITY", name), encrypted)))
            {
                throw new TpmException("TPM_RC_INTEGRITY");
            }

            var sensitive = new TpmBuffer(Crypt(Derive(parent, "STORAGE", name), encrypted, false));
            byte[] auth = sensitive.Read2B();
            var p = new BigInteger(1, sensitive.Read2B());
            var n = new BigInteger(1, ((Tpm2bPublicKeyRsa)inPublic.unique).buffer);
            var e = BigInteger.ValueOf(((RsaParms)inPublic.parameters).exponent == 0 ? 65537 : ((RsaParms)inPublic.parameters).exponent);
            var q = n.Divide(p);
            var dk = e.ModInverse(p.Subtract(BigInteger.One).Multiply(q.Subtract(BigInteger.One)));
            var key = new RsaPrivateCrtKeyParameters(n, e, dk, p, q, dk.Mod(p.Subtract(BigInteger.One)),
                dk.Mod(q.Subtract(BigInteger.One)), q.ModInverse(p));
            return Add(new TpmObject { Public = inPublic, Auth = auth, Key = key });
        }

        /// <summary>
        /// Returns a new private blob of the object with the new auth value; the loaded object
        /// and the old blob keep the old one.
        /// </summary>
        public TpmPrivate ObjectChangeAuth(TpmHandle objectHandle, TpmHandle parentHandle, byte[] newAuth)
        {
            TpmObject target = Authorize(objectHandle);
            return Wrap(Find(parentHandle), target.Public, newAuth, target.Key.P);
        }

        /// <summary>
        /// RSASSA-PKCS1-v1_5 signature over the given digest.
        /// </summary>
        public ISignatureUnion Sign(TpmHandle keyHandle, TpmHash digest, SchemeRsassa inScheme, TkHashcheck validation)
        {
            TpmObject key = Authorize(keyHandle);
            if (!key.Public.objectAttributes.HasFlag(ObjectAttr.Sign))
            {
                throw new TpmException("TPM_RC_KEY");
            }

            var algorithm = new AlgorithmIdentifier(DigestUtilities.GetObjectIdentifier(TpmHash.HashName(inScheme.hashAlg)), Org.BouncyCastle.Asn1.DerNull.Instance);
            byte[] digestInfo = new DigestInfo(algorithm, digest.digest).GetDerEncoded();
            var signer = new Pkcs1Encoding(new RsaBlindedEngine());
            signer.Init(true, key.Key);
            return new SignatureRsassa(inScheme.hashAlg, signer.ProcessBlock(digestInfo, 0, digestInfo.Length));
        }

        private TpmHandle Add(TpmObject loaded)
        {
            uint handle = device.NextHandle++;
            device.Objects[handle] = loaded;
            return new TpmHandle(handle);
        }

        private TpmObject Find(TpmHandle handle)
        {
            if (!device.Objects.TryGetValue(handle.handle, out TpmObject loaded))
            {
                throw new TpmException("TPM_RC_HANDLE");
            }
            return loaded;
        }

        /// <summary>
        /// Checks the auth value presented for the handle (a pending this[auth] first, else the
        /// handle's own).
        /// </summary>
        private TpmObject Authorize(TpmHandle handle)
        {
            byte[] presented = nextAuth ?? handle.Auth ?? new byte[0];
            nextAuth = null;
            TpmObject loaded = Find(handle);
            if (!presented.SequenceEqual(loaded.Auth ?? new byte[0]))
            {
                throw new TpmException("TPM_RC_AUTH_FAIL");
            }
            return loaded;
        }

        /// <summary>
        /// Blob layout: HMAC (32 bytes) over the encrypted sensitive area, then IV and ciphertext
        /// of (auth value, first RSA prime), both keys derived from the parent and the key's name.
        /// </summary>
        private static TpmPrivate Wrap(TpmObject parent, TpmPublic keyPublic, byte[] auth, BigInteger prime)
        {
            byte[] name = Name(keyPublic);
            var sensitive = new TpmBuffer();
            sensitive.Write2B(auth);
            sensitive.Write2B(prime.ToByteArrayUnsigned());
            byte[] encrypted = Crypt(Derive(parent, "STORAGE", name), sensitive.ToArray(), true);
            return new TpmPrivate(Hmac(Derive(parent, "INTEGRITY", name), encrypted).Concat(encrypted).ToArray());
        }

        private static byte[] Crypt(byte[] key, byte[] data, bool encrypt)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key.Take(16).ToArray();
                if (encrypt)
                {
                    aes.GenerateIV();
                    using (var encryptor = aes.CreateEncryptor())
                    {
                        return aes.IV.Concat(encryptor.TransformFinalBlock(data, 0, data.Length)).ToArray();
                    }
                }
                aes.IV = data.Take(16).ToArray();
                using (var decryptor = aes.CreateDecryptor())
                {
                    return decryptor.TransformFinalBlock(data, 16, data.Length - 16);
                }
            }
        }

        private static byte[] Name(TpmPublic keyPublic)
        {
            return SHA256.Create().ComputeHash(keyPublic.GetTpmRepresentation());
        }

        private static byte[] Derive(TpmObject parent, string label, byte[] name)
        {
            return Hmac(parent.StorageSecret, Encoding.ASCII.GetBytes(label).Concat(name).ToArray());
        }

        private static byte[] Hmac(byte[] key, byte[] data)
        {
            using (var hmac = new HMACSHA256(key))
            {
                return hmac.ComputeHash(data);
            }
        }
    }
}
