/*
 * Stores the phone's certificates in the registry and reads them back. AddCertificate and
 * GetCertificate write and read the same three value names under a per-certificate subkey. Because
 * each certificate is a subkey, GetStoredCertificateNames lists the cached certificates just by
 * reading subkey names. The card info sits as a value on the user key, next to those subkeys.
 */
using System.Collections.Generic;
using System.Linq;
using AmaUtils;
using Microsoft.Win32;

namespace IXNOLIO.AMA.DeviceService.AmaClient
{
    /// <summary>
    /// Keeps the phone's certificates in the registry, one subkey per certificate under
    /// HKLM\&lt;product key&gt;\Certificates\&lt;device id&gt;\&lt;UPN&gt;, where the card info
    /// (cache version) is kept too.
    /// </summary>
    public class AmaCertificateCache : IAmaCertificateCache
    {
        /// <summary>
        /// These value names live inside each certificate subkey; CacheVersion lives on the parent
        /// user key.
        /// </summary>
        private const string CertificateValue = "Certificate";
        private const string IsAmaCertValue = "IsAmaCert";
        private const string KeySpecValue = "KeySpec";
        private const string CacheVersionValue = "CacheVersion";

        public void AddCertificate(string certificateName, string deviceId, string upn, AmaCertificateCacheEntry certificate)
        {
            // CreateSubKey creates any missing path levels or opens the existing key, so adding
            // the same name again overwrites the values it writes.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(CertificateKey(certificateName, deviceId, upn)))
            {
                key.SetValue(CertificateValue, certificate.Certificate, RegistryValueKind.Binary);
                // The flag is stored as DWORD 1 or 0, and GetCertificate reads only 1 as true.
                key.SetValue(IsAmaCertValue, certificate.IsAmaCert ? 1 : 0, RegistryValueKind.DWord);
                if (certificate.KeySpec.HasValue)
                {
                    // The byte is widened to int for a DWORD and narrowed back to byte? when read;
                    // no value is written when it is absent.
                    key.SetValue(KeySpecValue, (int)certificate.KeySpec.Value, RegistryValueKind.DWord);
                }
            }
        }

        public void RemoveCertificate(string certficateName, string deviceId, string upn)
        {
            // With false, deleting a certificate that is not cached does not throw.
            Registry.LocalMachine.DeleteSubKeyTree(CertificateKey(certficateName, deviceId, upn), false);
        }

        /// <summary>
        /// Returns null when the certificate is not cached.
        /// </summary>
        public AmaCertificateCacheEntry GetCertificate(string certificateName, string deviceId, string upn)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(CertificateKey(certificateName, deviceId, upn)))
            {
                // Returns null when the key is missing or the value is not binary.
                if (!(key?.GetValue(CertificateValue) is byte[] certificate))
                {
                    return null;
                }

                return new AmaCertificateCacheEntry
                {
                    Certificate = certificate,
                    IsAmaCert = key.GetValue(IsAmaCertValue) as int? == 1,
                    KeySpec = (byte?)(key.GetValue(KeySpecValue) as int?)
                };
            }
        }

        public List<string> GetStoredCertificateNames(string deviceId, string upn)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(UserKey(deviceId, upn)))
            {
                // A missing user key yields an empty list, not null.
                return key?.GetSubKeyNames().ToList() ?? new List<string>();
            }
        }

        public void SetCardInfo(CardInfo cardInfo, string deviceId, string upn)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UserKey(deviceId, upn)))
            {
                key.SetValue(CacheVersionValue, cardInfo.CacheVersion, RegistryValueKind.Binary);
            }
        }

        public CardInfo GetCardInfo(string deviceId, string upn)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(UserKey(deviceId, upn)))
            {
                // A CardInfo is always returned; its CacheVersion is null when nothing is stored.
                return new CardInfo { CacheVersion = key?.GetValue(CacheVersionValue) as byte[] };
            }
        }

        private static string UserKey(string deviceId, string upn)
        {
            // For device "D1" and UPN "U" this gives SOFTWARE\AirID VIRTUAL\Certificates\D1\U
            // under HKLM.
            return $@"{RegistryService.SubKey}\Certificates\{deviceId}\{upn}";
        }

        private static string CertificateKey(string certificateName, string deviceId, string upn)
        {
            return UserKey(deviceId, upn) + @"\" + certificateName;
        }
    }
}
