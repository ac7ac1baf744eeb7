using NLog;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SystrayGUI.Certificates
{
    /// <summary>
    /// Lists and deletes the certificates on the product's smart card.
    /// </summary>
    static class CertificateUtils
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Hands each key container of the card that holds a certificate to the callback. Returns
        /// false when the card cannot be read, which is the case when there is no card.
        /// </summary>
        public static bool EnumerateSmartCardCertificates(Action<CertificateInfo> callback)
        {
            var containers = KeyContainerUtils.EnumerateKeyContainers();
            if (containers == null)
            {
                return false;
            }

            if (Win32.NCryptOpenStorageProvider(out IntPtr hProvider, CngProvider.MicrosoftSmartCardKeyStorageProvider.Provider, 0) != 0)
            {
                return false;
            }

            try
            {
                foreach (var container in containers)
                {
                    var certificate = ReadCertificate(hProvider, container);
                    if (certificate == null)
                    {
                        Log.Debug("Key container '" + container + "' holds no certificate.");
                        continue;
                    }

                    callback(new CertificateInfo(certificate, container));
                }
            }
            finally
            {
                Win32.NCryptFreeObject(hProvider);
            }

            return true;
        }

        /// <summary>
        /// Deletes the key container, and with it the certificate, from the card. Throws when the
        /// container cannot be opened or deleted.
        /// </summary>
        public static void DeleteCertificate(CertificateInfo certificateInfo)
        {
            CngKey.Open(certificateInfo.KeyContainerName, CngProvider.MicrosoftSmartCardKeyStorageProvider).Delete();
        }

        /// <summary>
        /// Reads the certificate property of the key, or null when it has none.
        /// </summary>
        private static X509Certificate2 ReadCertificate(IntPtr hProvider, string keyName)
        {
            if (Win32.NCryptOpenKey(hProvider, out IntPtr hKey, keyName, 0, Win32.NCRYPT_SILENT_FLAG) != 0)
            {
                return null;
            }

            try
            {
                if (Win32.NCryptGetProperty(hKey, Win32.NCRYPT_CERTIFICATE_PROPERTY, null, 0, out uint length, Win32.NCRYPT_SILENT_FLAG) != 0 || length == 0)
                {
                    return null;
                }

                var data = new byte[length];
                if (Win32.NCryptGetProperty(hKey, Win32.NCRYPT_CERTIFICATE_PROPERTY, data, length, out length, Win32.NCRYPT_SILENT_FLAG) != 0)
                {
                    return null;
                }

                return new X509Certificate2(data);
            }
            finally
            {
                Win32.NCryptFreeObject(hKey);
            }
        }
    }
}
