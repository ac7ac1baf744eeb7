using System;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using AmaUtils;
using Logger = NLog.Logger;
using LogManager = NLog.LogManager;
using Microsoft.Win32;

namespace IXNOLIO.AMA.DeviceService.IPC.Server
{
    /// <summary>
    /// Implements the <see cref="IPipeCryptor"/> interface to symetrically encrypt/decrypt messages
    /// </summary>
    public class PipeCryptor : IPipeCryptor
    {
        /// <summary>
        /// Must match the product name so the secret lies under HKLM\Software\&lt;product&gt;\IPC.
        /// </summary>
        private const string IXNOLIO_SUBKEY = "Software\\ElreVo VIRTUAL";
        private const string IPC_SUBKEY = "IPC";
        private const string SECRET_KEY_KEY = "IPCSecret";

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Creates a new random key and saves it in the Registry
        /// The Key will be stored as String in
        /// HKLM\Software\ElreVo VIRTUAL\IPC\IPCSecret
        /// The access to this registry key is limited to LocalSystem
        /// </summary>
        public void CreatePipeKey()
        {
            // Runs again on each service start and replaces the secret, so clients must re-read it
            // after a restart.
            var srvKey = OpenIxnolioKey();
            if (srvKey == null)
            {
                Log.Error("Could not open main Registrykey!");
                return;
            }

            var rs = CreateRegistrySecurity();
            var key = CreateKey();            

            Log.Trace("Creating/opening subkey 'IPC'...");
            // The ACL rs applies only when the subkey is first created; an existing subkey keeps
            // its current ACL.
            var ipcKey = srvKey.CreateSubKey(IPC_SUBKEY, RegistryKeyPermissionCheck.Default, rs);
            if (ipcKey == null)
            {
                Log.Error("Could not open IPC subkey!");
                return;
            }

            Log.Trace("Subkey 'IPC' has been created/opened.");
            ipcKey.SetValue(SECRET_KEY_KEY, key);
            Log.Trace("IpcSecret has been written.");
            ipcKey.Close();
        }

        private static RegistryKey OpenIxnolioKey()
        {
            // Picks the native view so 32-bit and 64-bit processes reach the same key without
            // WOW64 redirection.
            var view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).CreateSubKey(IXNOLIO_SUBKEY);
        }
        
        private static string CreateKey()
        {
            var rnd = new RNGCryptoServiceProvider();
            // 16 random bytes give a 128-bit AES key, stored as Base64 of 24 characters.
            var key = new byte[16];
            rnd.GetBytes(key);
            var base64String = Convert.ToBase64String(key);
            // Clears the raw bytes; the Base64 string holding the same key stays in memory.
            Array.Clear(key, 0, key.Length);
            return base64String;
        }

        private static RegistrySecurity CreateRegistrySecurity()
        {
            // Get LocalSystem SID (used for registry key access)
            var user = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);

            // Create Registry Rights
            var readRight = new RegistryAccessRule(user, RegistryRights.ExecuteKey, AccessControlType.Allow);
            // Only LocalSystem gets rights; without an allow rule for other accounts they cannot
            // open the subkey.
            var writeRight = new RegistryAccessRule(user, RegistryRights.WriteKey, AccessControlType.Allow); // Pipe clients are not allowed to access the secret key
            var rs = new RegistrySecurity();
            rs.AddAccessRule(readRight);            
            rs.AddAccessRule(writeRight);

            return rs;
        }

        private RijndaelManaged GetRijndaelManaged(byte[] iv)
        {
            var ipcsecret = ReadKey();
            if (ipcsecret.Length == 0)
            {
                throw new CryptographicException("No pipe secret available.");
            }

            var secretKey = new byte[16];
            // A short secret leaves the rest of the key as zero bytes; anything past 16 bytes is
            // ignored.
            Array.Copy(ipcsecret, secretKey, Math.Min(secretKey.Length, ipcsecret.Length));

            return new RijndaelManaged
            {
                Mode = CipherMode.CBC,
                Padding = PaddingMode.PKCS7,
                KeySize = 128,
                Key = secretKey,
                IV = iv
            };
        }

        /// <summary>
        /// Decrypts the given byte-array
        /// </summary>
        /// <param name="messageToDecrypt">the message</param>
        /// <returns>the decrypted message</returns>
        public byte[] Decrypt(byte[] messageToDecrypt)
        {
            // Version flag, iv and at least one cipher block are required
            if (messageToDecrypt == null || messageToDecrypt.Length < 17 + 16)
            {
                // Layout: 1 version byte, a 16-byte IV, then the ciphertext; 33 bytes is the
                // minimum with one cipher block.
                throw new CryptographicException("Message is too short to be decrypted.");
            }

            // Extract iv and encrypted bytestream
            var iv = messageToDecrypt.SubArray(1, 16); // Dont need the first byte which is the version flag
            // The version byte is not checked.
            var encryptedBytes = messageToDecrypt.SubArray(17, messageToDecrypt.Length - 17);
            var encryptor = GetRijndaelManaged(iv);

            // A wrong key or damaged data usually throws CryptographicException when the padding
            // is removed.
            return encryptor.CreateDecryptor().TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);
        }

        private byte[] ReadKey()
        {
            var srvKey = OpenIxnolioKey();
            if (srvKey == null)
            {
                Log.Error("Could not open main Registrykey!");
                return new byte[0];
            }            

            Log.Trace("Creating/opening subkey 'IPC'...");
            // Opening for read only is enough for GetValue and works under the ExecuteKey rule.
            var ipcKey = srvKey.OpenSubKey(IPC_SUBKEY, RegistryRights.ExecuteKey);
            if (ipcKey == null)
            {
                Log.Error("Could not open IPC subkey!");
                return new byte[0];
            }

            // The value name has to match SECRET_KEY_KEY exactly, or ReadKey finds no secret.
            var base64Key = ipcKey.GetValue(SECRET_KEY_KEY) as string;
            if (string.IsNullOrEmpty(base64Key))
            {
                Log.Error("No secret available!");
                return new byte[0];
            }

            return Convert.FromBase64String(base64Key);
        }
    }
}
