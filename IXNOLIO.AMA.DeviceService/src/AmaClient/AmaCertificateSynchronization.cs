using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using AmaUtils;
using NewFrontiers.ProcessUtils;
using NLog;

namespace IXNOLIO.AMA.DeviceService.AmaClient
{
    /// <summary>
    /// Puts the cached certificates of a device and user into the user's personal store, each
    /// bound to the configured key storage provider under its certificate name, so that programs
    /// of the user find them with their key.
    /// </summary>
    internal class AmaCertificateSynchronization
    {
        /// <summary>
        /// Registry value of the product key that names the key storage provider in use.
        /// </summary>
        public const string KSP_REGISTRY_KEY = "KeyStorageProvider";

        private const int CERT_KEY_PROV_INFO_PROP_ID = 2;
        private const int AT_KEYEXCHANGE = 1;

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly string deviceId;
        private readonly string upn;

        public AmaCertificateSynchronization(string deviceId, string upn)
        {
            this.deviceId = deviceId;
            this.upn = upn;
        }

        /// <summary>
        /// Field order and types match the native CRYPT_KEY_PROV_INFO.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CRYPT_KEY_PROV_INFO
        {
            public string ContainerName;
            public string ProvName;
            public int ProvType;
            public int Flags;
            public int ProvParamLen;
            public IntPtr ProvParams;
            public int KeySpec;
        }

        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern bool CertSetCertificateContextProperty(IntPtr certContext, int propId, int flags, ref CRYPT_KEY_PROV_INFO data);

        public void SyncCertificates()
        {
            if (string.IsNullOrEmpty(deviceId) || string.IsNullOrEmpty(upn))
            {
                Log.Warn("invalid parameters");
                return;
            }

            string provider = new RegistryService().Load(KSP_REGISTRY_KEY);
            var cache = new AmaCertificateCache();
            // The service runs as SYSTEM, so the user is impersonated to reach the user's store.
            var helper = new ServiceProcessHelper();
            helper.ImpersonateCurrentUser();
            try
            {
                using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    foreach (string certificateName in cache.GetStoredCertificateNames(deviceId, upn))
                    {
                        AmaCertificateCacheEntry entry = cache.GetCertificate(certificateName, deviceId, upn);
                        var certificate = new X509Certificate2(entry.Certificate);
                        if (store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Count > 0)
                        {
                            continue;
                        }

                        var providerInfo = new CRYPT_KEY_PROV_INFO
                        {
                            ContainerName = certificateName,
                            ProvName = provider,
                            KeySpec = entry.KeySpec ?? AT_KEYEXCHANGE
                        };
                        if (CertSetCertificateContextProperty(certificate.Handle, CERT_KEY_PROV_INFO_PROP_ID, 0, ref providerInfo))
                        {
                            Log.Debug($"Adding certificate '{certificateName}' of {upn} to the user's store.");
                            store.Add(certificate);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Certificate synchronization failed: " + e.Message);
            }
            finally
            {
                helper.ReleaseImpersonation();
            }
        }
    }
}
