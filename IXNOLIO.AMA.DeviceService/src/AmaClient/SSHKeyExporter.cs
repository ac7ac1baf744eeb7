/*
 * Keeps the files named AMA_<name>.pub in the current user's .ssh folder in step with the
 * certificates cached for one device and UPN, writing each certificate's public key as a one-line
 * OpenSSH key. SyncCertificates first deletes files that have no matching cached certificate, then
 * writes files only for certificates that lack one; existing files are not rewritten.
 * ConvertToSSHPubKey builds the SSH wire encoding through AppendString, AppendLargeInt and
 * IntToBytes, and any failure during a sync is logged, not thrown.
 */
using NewFrontiers.ProcessUtils;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace IXNOLIO.AMA.DeviceService.AmaClient
{
    class SSHKeyExporter
    {
        const string FILE_NAME_PREFIX = "AMA_";
        const string FILE_NAME_SUFFIX = ".pub";

        static readonly ILogger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Matches any character that Path.GetInvalidFileNameChars lists; Regex.Escape keeps
        /// characters with regex meaning from breaking the character class.
        /// </summary>
        static Regex invalidFileNameChars = new Regex("[" + Regex.Escape(new String(Path.GetInvalidFileNameChars())) + "]");

        internal void SyncCertificates(string deviceId, string upn)
        {
            if(String.IsNullOrEmpty(deviceId) || String.IsNullOrEmpty(upn))
            {
                Log.Warn("invalid parameters");
                return;
            }

            try
            {
                Log.Trace("Synchronizing exported SSH keys with certificates in registry.");

                AmaCertificateCache cache = new AmaCertificateCache();
                List<string> certificateNames = cache.GetStoredCertificateNames(deviceId, upn);

                // safeCertificateNames[i] always belongs to certificateNames[i], and the write
                // loop below relies on that index pairing. Example: a certificate named a/b:c
                // becomes a_b_c.
                List<string> safeCertificateNames = new List<string>();

                foreach (var name in certificateNames)
                {
                    safeCertificateNames.Add(invalidFileNameChars.Replace(name, "_"));
                }

                // The .ssh directory is in the user's profile folder.
                var profileFolder = new ServiceProcessHelper().GetCurrentUserProfileDirectory();

                var sshDirPath = profileFolder + "\\.ssh\\";

                // create directory if it not exists.
                Directory.CreateDirectory(sshDirPath);
      
                // GetFiles returns full paths that begin with sshDirPath, so the Array.Exists
                // check below can compare them with paths built the same way.
                var pubKeyFiles = Directory.GetFiles(sshDirPath, FILE_NAME_PREFIX + "*" + FILE_NAME_SUFFIX);

                // delete all orphaned certificates.
                foreach (var keyFile in pubKeyFiles)
                {
                    string name = Path.GetFileName(keyFile);

                    // Strips the prefix and suffix to get the sanitized name back: AMA_a_b.pub has
                    // length 11, so Substring(4, 11 - 4 - 4) yields a_b.
                    string sanitizedName = name.Substring(FILE_NAME_PREFIX.Length, name.Length - FILE_NAME_PREFIX.Length - FILE_NAME_SUFFIX.Length);

                    // Compared with sanitized names, because only those appear in file names.
                    if (!safeCertificateNames.Contains(sanitizedName))
                    {
                        Log.Debug("Deleting File: " + keyFile);
                        File.Delete(keyFile);
                    }
                }

                // export all certifcates in registry and write certificates to any missing directories
                for (int i = 0; i < certificateNames.Count; i++)
                {
                    string certificateName = certificateNames[i];
                    string safeCertificateName = safeCertificateNames[i];
                    var pubKeyFilePath = sshDirPath + FILE_NAME_PREFIX + safeCertificateName + FILE_NAME_SUFFIX;
                    // pubKeyFiles was listed before the deletions, but a deleted file never
                    // matches a current name, so this still finds exactly the certificates whose
                    // file already existed.
                    if (!Array.Exists(pubKeyFiles, s => s == pubKeyFilePath))
                    {
                        // The entry's bytes are parsed as an X.509 certificate; a parse error
                        // skips the remaining certificates, because the catch below ends the whole
                        // sync.
                        var certBytes = cache.GetCertificate(certificateName, deviceId, upn).Certificate;
                        string certificateFileContent = ConvertToSSHPubKey(new X509Certificate2(certBytes));
                        Log.Debug("Writing File: " + pubKeyFilePath);
                        File.WriteAllText(pubKeyFilePath, certificateFileContent, Encoding.ASCII);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "SSH key synchronization failed: " + e.Message);
            }
        }

        /// <summary>
        /// Supports RSA and nistp256 ECDSA certificates.
        /// </summary>
        internal string ConvertToSSHPubKey(X509Certificate2 cert)
        {
            // Tries RSA first, then ECDSA; for any other key type it returns null.
            List<byte> encoded = new List<byte>();

            System.Security.Cryptography.RSA rsaPublicKey = cert.GetRSAPublicKey();

            if (rsaPublicKey != null)
            {
                Log.Trace("converting to ssh-rsa key");
                System.Security.Cryptography.RSAParameters keyParameters = rsaPublicKey.ExportParameters(false);

                // SSH RSA key blob: the length-prefixed algorithm name, then exponent e and
                // modulus n as mpints, in that order.
                AppendString(encoded, "ssh-rsa");
                AppendLargeInt(encoded, keyParameters.Exponent);
                AppendLargeInt(encoded, keyParameters.Modulus);

                return "ssh-rsa " + Convert.ToBase64String(encoded.ToArray());
            }

            System.Security.Cryptography.ECDsa ecdsaPublicKey = cert.GetECDsaPublicKey();
            if (ecdsaPublicKey != null)
            {
                Log.Trace("converting to ecdsa-sha2-nistp256 key");
                System.Security.Cryptography.ECParameters parameters = ecdsaPublicKey.ExportParameters(false);

                AppendString(encoded, "ecdsa-sha2-nistp256");
                AppendString(encoded, "nistp256");
                // Uncompressed EC point: 0x04, then X and Y, each right-aligned in a 32-byte field
                // so shorter coordinates get leading zeros; 1 + 32 + 32 = 65 bytes.
                byte[] pubkeyWithHeader = new byte[65];
                pubkeyWithHeader[0] = 0x04;
                Array.Copy(parameters.Q.X, 0, pubkeyWithHeader, 33 - parameters.Q.X.Length, parameters.Q.X.Length);
                Array.Copy(parameters.Q.Y, 0, pubkeyWithHeader, 65 - parameters.Q.X.Length, parameters.Q.X.Length);
                // The point starts with 0x04, whose high bit is clear, so no zero byte is added
                // and it goes out as a 4-byte length of 65 followed by the point.
                AppendLargeInt(encoded, pubkeyWithHeader);

                return "ecdsa-sha2-nistp256 " + Convert.ToBase64String(encoded.ToArray());
            }

            return null;
        }

        /// <summary>
        /// SSH string: a 4-byte big-endian length, then the ASCII bytes; ssh-rsa becomes 00 00 00
        /// 07 followed by its 7 characters.
        /// </summary>
        private void AppendString(List<byte> encoded, string text)
        {
            var data = Encoding.ASCII.GetBytes(text);
            encoded.AddRange(IntToBytes(data.Length));
            encoded.AddRange(data);
        }

        /// <summary>
        /// SSH mpint: when the first byte has its high bit set, a leading 0x00 keeps the number
        /// from being read as negative. Example: exponent 01 00 01 stays 3 bytes, while a modulus
        /// starting with 0xC3 gets one more byte and a zero prefix.
        /// </summary>
        private void AppendLargeInt(List<byte> encoded, byte[] data)
        {
            if ((data[0] & 0x80) != 0)
            {
                encoded.AddRange(IntToBytes(data.Length + 1));
                encoded.Add(0);
                encoded.AddRange(data);
            }
            else
            {
                encoded.AddRange(IntToBytes(data.Length));
                encoded.AddRange(data);
            }
        }

        /// <summary>
        /// Gives the 4 bytes of value in big-endian order on any machine; 300 becomes 00 00 01 2C.
        /// </summary>
        private byte[] IntToBytes(int value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            return bytes;
        }
    }
}
