/*
 * Reads a PKCS#12 file with BouncyCastle and writes its private key and certificate into the
 * Microsoft Smart Card Key Storage Provider. It uses the first alias that has both a key and a
 * certificate chain. RSA keys pass through an in-memory RSACng and are exported as a generic
 * private blob. EC keys are packed by hand into a CNG ECC private blob. The certificate's serial
 * number, shortened to at most 39 characters, names the key container and is returned with the
 * certificate. Failures are thrown as Exception with localized messages from DialogResource,
 * except for two fixed English messages about EC parameters and blob length.
 */
using System;
using System.IO;
using System.Resources;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SystrayGUI.Certificates;
using SystrayGUI.Properties;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.X509;

namespace SystrayGUI.Certificates
{
    static class ImportUtils
    {
        static ResourceManager ResourceManager = DialogResource.ResourceManager;

        public static CertificateInfo Import(String fileName, String password)
        {
            Pkcs12Store pkcs12Store = null;
            try
            {
                // A missing file maps to ErrorFileNotFound. Any other failure while opening or
                // decrypting the store maps to ErrorOpenP12.
                pkcs12Store = new Pkcs12Store(new FileStream(fileName, FileMode.Open, FileAccess.Read), password.ToCharArray());
            }
            catch (FileNotFoundException)
            {
                throw new Exception(ResourceManager.GetString("ErrorFileNotFound"));
            }
            catch (Exception)
            {
                throw new Exception(ResourceManager.GetString("ErrorOpenP12"));
            }

            X509Certificate2 cert = new X509Certificate2();
            AsymmetricKeyParameter privateParameters = null;
            AsymmetricKeyParameter publicParameters = null;

            // Only the first alias that has both a key and a chain is used. Element 0 of its chain
            // supplies both the certificate to import and the public key the EC path needs.
            foreach (string alias in pkcs12Store.Aliases)
            {
                if (pkcs12Store.GetKey(alias) != null && pkcs12Store.GetCertificateChain(alias) != null)
                {
                    privateParameters = pkcs12Store.GetKey(alias).Key;
                    var bouncyCertAlias = pkcs12Store.GetCertificateChain(alias)[0].Certificate;
                    publicParameters = bouncyCertAlias.GetPublicKey();
                    cert.Import(bouncyCertAlias.GetEncoded());
                    break;
                }
            }

            if (privateParameters == null)
            {
                throw new Exception(ResourceManager.GetString("ErrorNoKey"));
            }

            // Only RSA keys with CRT parameters and EC keys go further. Any other key type is
            // rejected before anything is written to the provider.
            if (!(privateParameters is RsaPrivateCrtKeyParameters) && !(privateParameters is ECPrivateKeyParameters))
            {
                throw new Exception(ResourceManager.GetString("ErrorUnsupportedAlgorithm"));
            }

            string serial = cert.SerialNumber;
            // Worked example: a 40-character serial gives keep = (39 - 3) / 2 = 18, so the result
            // is the first 18 characters, "...", and the last 18, which is 39 characters. Serials
            // of 39 characters or fewer stay unchanged.
            int maxLen = 39;
            if (serial.Length > maxLen)
            {
                int keep = (maxLen - 3) / 2;
                serial = serial.Substring(0, keep) + "..." + serial.Substring(serial.Length - keep);
            }

            if (privateParameters is RsaPrivateCrtKeyParameters)
            {
                var cng = ConvertRsa((RsaPrivateCrtKeyParameters)privateParameters);
                ImportRsaKey(cng, cert, serial);
            }
            else
            {
                var blob = ConvertEcdsa((ECPrivateKeyParameters)privateParameters, (ECPublicKeyParameters)publicParameters);
                if (blob == null)
                {
                    throw new Exception("ECC parameter not supported.");
                }
                ImportEcdsaKey(blob, cert, serial);
            }

            return new CertificateInfo(cert, serial);
        }

        /// <summary>
        /// Turns BouncyCastle CRT parameters into RSAParameters and loads them into an RSACng, so
        /// that ImportRsaKey can export the key as a CNG blob.
        /// </summary>
        static RSACng ConvertRsa(RsaPrivateCrtKeyParameters rsaParameters)
        {
            RSAParameters rsp = DotNetUtilities.ToRSAParameters(rsaParameters);

            RSACng cng = new RSACng();
            cng.ImportParameters(rsp);

            return cng;
        }

        /// <summary>
        /// Builds an ECC private blob with this layout: a 4-byte magic chosen by the curve's field
        /// size, the 4-byte coordinate length in bytes, then X, Y and D. Field sizes other than
        /// 256, 384 and 521 bits return null, which Import reports as not supported.
        /// </summary>
        static byte[] ConvertEcdsa(ECPrivateKeyParameters privateParameters, ECPublicKeyParameters publicParameters)
        {
            int magic;
            switch (privateParameters.Parameters.Curve.FieldSize)
            {
                case 256:
                    magic = 0x32534345;
                    break;
                case 384:
                    magic = 0x34534345;
                    break;
                case 521:
                    magic = 0x36534345;
                    break;
                default:
                    return null;
            }

            // D is padded or trimmed to the field length: 32 bytes for 256, 48 for 384, and (521 +
            // 7) / 8 = 66 for 521. With X and Y at that length too, the blob is 8 + 3 × 32 = 104,
            // 152 or 206 bytes, the lengths ImportEcdsaKey switches on.
            var d = FixedSize(privateParameters.D.ToByteArrayUnsigned(), (privateParameters.Parameters.Curve.FieldSize + 7) / 8);
            var q = publicParameters.Q;
            var x = q.XCoord.GetEncoded();
            var y = q.YCoord.GetEncoded();

            var blob = new byte[8 + x.Length + y.Length + d.Length];
            // BitConverter writes both header integers in the machine's byte order.
            Array.Copy(BitConverter.GetBytes(magic), blob, 4);
            Array.Copy(BitConverter.GetBytes((privateParameters.Parameters.Curve.FieldSize + 7) / 8), 0, blob, 4, 4);
            Array.Copy(x, 0, blob, 8, x.Length);
            Array.Copy(y, 0, blob, 8 + x.Length, y.Length);
            Array.Copy(d, 0, blob, 8 + x.Length + y.Length, d.Length);

            return blob;
        }

        /// <summary>
        /// Exports the RSACng key as a generic private blob and hands it to CngKey.Create as a
        /// creation property, along with the key size. The key is created in the smart card
        /// provider under the shortened serial, with ExportPolicy None. The certificate's DER bytes
        /// are then stored on the key as the SmartCardKeyCertificate property.
        /// </summary>
        static void ImportRsaKey(RSACng rsaCng, X509Certificate2 cert, string keyContainerName)
        {
            byte[] key = rsaCng.Key.Export(CngKeyBlobFormat.GenericPrivateBlob);

            var createParameters = new CngKeyCreationParameters
            {
                ExportPolicy = CngExportPolicies.None,
                Provider = CngProvider.MicrosoftSmartCardKeyStorageProvider
            };
            // It would be nice to just pass the key directly to Create(), but it doesn't seem to work with smart card KSPs.
            createParameters.Parameters.Add(new CngProperty(CngKeyBlobFormat.GenericPrivateBlob.Format, key, CngPropertyOptions.None));
            // KeySize is in bits, so a 2048-bit key stores 2048 as four bytes.
            createParameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(rsaCng.KeySize), CngPropertyOptions.None));

            using (var k = CngKey.Create(CngAlgorithm.Rsa, keyContainerName, createParameters))
            {
                k.SetProperty(new CngProperty("SmartCardKeyCertificate", cert.RawData, CngPropertyOptions.Persist));
            }
        }

        /// <summary>
        /// Creates a smart card key from the blob built by ConvertEcdsa. The blob's total length
        /// selects the curve: 104 for P-256, 152 for P-384, 206 for P-521. Any other length throws
        /// before a key is created.
        /// </summary>
        static void ImportEcdsaKey(byte[] ecdsaBlob, X509Certificate2 cert, string keyContainerName)
        {
            var createParameters = new CngKeyCreationParameters
            {
                ExportPolicy = CngExportPolicies.None,
                Provider = CngProvider.MicrosoftSmartCardKeyStorageProvider
            };
            createParameters.Parameters.Add(new CngProperty(CngKeyBlobFormat.EccPrivateBlob.Format, ecdsaBlob, CngPropertyOptions.None));

            CngAlgorithm algorithm;
            switch (ecdsaBlob.Length)
            {
                case 104:
                    algorithm = CngAlgorithm.ECDsaP256;
                    break;
                case 152:
                    algorithm = CngAlgorithm.ECDsaP384;
                    break;
                case 206:
                    algorithm = CngAlgorithm.ECDsaP521;
                    break;
                default:
                    throw new Exception("Bad ecdsa blob length.");
            }
            using (var k = CngKey.Create(algorithm, keyContainerName, createParameters))
            {
                k.SetProperty(new CngProperty("SmartCardKeyCertificate", cert.RawData, CngPropertyOptions.None));
            }
        }

        /// <summary>
        /// Right-aligns data in a buffer of size bytes. Longer input keeps its last size bytes, and
        /// shorter input gets leading zeros. Worked example: a 31-byte D with size 32 becomes one
        /// zero byte followed by the 31 bytes.
        /// </summary>
        static byte[] FixedSize(byte[] data, int size)
        {
            byte[] dest = new byte[size];

            if (size <= data.Length)
            {
                Array.Copy(data, data.Length - size, dest, 0, size);
            }
            else
            {
                Array.Copy(data, 0, dest, size - data.Length, data.Length);
            }

            return dest;
        }
    }
}
