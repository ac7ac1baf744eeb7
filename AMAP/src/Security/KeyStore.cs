using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using AMAP.Crypto;
using NLog;
using Org.BouncyCastle.Crypto;

namespace AMAP.Security
{
    /// <summary>
    /// Key material for the encrypted messages of one device: the EC key pair of the running
    /// exchange in memory, the shared secret from it stored DPAPI-protected in the registry.
    /// </summary>
    public class KeyStore : IKeyStore
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// A stored key older than this asks for a new exchange.
        /// </summary>
        private static readonly TimeSpan KeyValidity = TimeSpan.FromDays(30);

        private static readonly Dictionary<string, IKeyStore> KeyStores = new Dictionary<string, IKeyStore>();

        private readonly string deviceId;
        private readonly IRegistryService registryService = new RegistryService();
        private AsymmetricCipherKeyPair keyPair;
        private KeyHolder storedKey;

        private KeyStore(string deviceId)
        {
            this.deviceId = deviceId;
        }

        /// <summary>
        /// The key under HKLM that holds the stored keys; set by the program at its start.
        /// </summary>
        public static string IxnolioRegistrySubKey { get; set; }

        private string RegistryValueName => "AmapKey_" + deviceId;

        /// <summary>
        /// One instance per device, so the key pair of an exchange is still there when the answer
        /// arrives.
        /// </summary>
        public static IKeyStore GetKeyStore(string deviceId)
        {
            lock (KeyStores)
            {
                if (!KeyStores.TryGetValue(deviceId, out var keyStore))
                {
                    keyStore = new KeyStore(deviceId);
                    KeyStores.Add(deviceId, keyStore);
                }

                return keyStore;
            }
        }

        public string GetDHPublicUncompressedAsBase64()
        {
            keyPair = EcdhKeyAgreement.GenerateKeyPair();
            return EcdhKeyAgreement.PublicKeyAsBase64(keyPair);
        }

        public string CalculateAndStoreSharedSecret(string otherPartyBase64PubKeyStr)
        {
            if (keyPair == null)
            {
                GetDHPublicUncompressedAsBase64();
            }

            byte[] sharedSecret = EcdhKeyAgreement.CalculateSharedSecret(keyPair, otherPartyBase64PubKeyStr);
            storedKey = new KeyHolder { StorageTime = DateTime.Now, Key = sharedSecret };
            registryService.Store(RegistryValueName, Convert.ToBase64String(storedKey.Serialize().Protect()));
            Log.Debug($"Stored new key for device {deviceId}");

            return BitConverter.ToString(sharedSecret.Take(4).ToArray()).Replace("-", string.Empty);
        }

        public byte[] Encrypt(byte[] clearBytes)
        {
            return new AuthenticatedCipher(RequireKey()).Encrypt(clearBytes);
        }

        public byte[] Decrypt(byte[] encryptedBytes)
        {
            return new AuthenticatedCipher(RequireKey()).Decrypt(encryptedBytes);
        }

        public bool IsInitialKeyExchange()
        {
            return LoadKey() == null;
        }

        public bool KeyRenewalRequired()
        {
            KeyHolder key = LoadKey();
            return key == null || key.StorageTime.Add(KeyValidity) < DateTime.Now;
        }

        public bool RemoveKey()
        {
            bool removed = LoadKey() != null;
            storedKey = null;
            registryService.Remove(RegistryValueName);
            Log.Debug($"Removed key for device {deviceId}: {removed}");
            return removed;
        }

        private byte[] RequireKey()
        {
            return LoadKey()?.Key ?? throw new InvalidOperationException($"No key for device {deviceId}");
        }

        private KeyHolder LoadKey()
        {
            if (storedKey == null)
            {
                string stored = registryService.Load(RegistryValueName);
                if (string.IsNullOrEmpty(stored))
                {
                    return null;
                }

                using (var stream = new MemoryStream(Convert.FromBase64String(stored).Unprotect()))
                {
                    storedKey = (KeyHolder)new BinaryFormatter().Deserialize(stream);
                }
            }

            return storedKey;
        }
    }
}
