/*
 * Adds an imported certificate to the current user's personal store and links it to its key in the
 * smart card provider. AddToStore opens the key container named in the CertificateInfo to read the
 * key's usage, picks the matching legacy key spec, and sets the certificate's key-provider-info
 * property through Crypt32. Only after that does it add the certificate. Any exception along the
 * way, including a failure to open the key, is reported as false.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SystrayGUI.Certificates
{
    static class StoreUtils
    {
        /// <summary>
        /// The property id for key provider info, and the two legacy key spec values written into
        /// KeySpec.
        /// </summary>
        static readonly int CERT_KEY_PROV_INFO_PROP_ID = 2;
        static readonly int AT_KEYEXCHANGE = 1;
        static readonly int AT_SIGNATURE = 2;

        /// <summary>
        /// The fields must stay in this order and with these types, because the struct is copied
        /// byte for byte into native memory for Crypt32.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CRYPT_KEY_PROV_INFO
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string ContainerName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string ProvName;
            public int ProvType;
            public int Flags;
            public int ProvParamLen;
            public IntPtr ProvParams;
            public int KeySpec;
        }

        public static void CheckInStore(List<CertificateInfo> certificateInfos)
        {
        }

        public static bool AddToStore(CertificateInfo certificateInfo)
        {
            try
            {
                using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    // The private key was never accessible, so we must be able to read the key, or this 
                    // wouldn't have been in the list and we emitted an import error.
                    using (var cngKey = CngKey.Open(certificateInfo.KeyContainerName, CngProvider.MicrosoftSmartCardKeyStorageProvider))
                    {
                        // Only a usage of exactly Signing maps to AT_SIGNATURE. Every other usage
                        // value maps to AT_KEYEXCHANGE.
                        int keySpec = cngKey.KeyUsage == CngKeyUsages.Signing ? AT_SIGNATURE : AT_KEYEXCHANGE;
                        // The property is set on the certificate's context before the certificate
                        // is added, and a false result means nothing is added.
                        if (SetKeyProviderInfo(certificateInfo.Certificate, certificateInfo.KeyContainerName, keySpec))
                        {
                            store.Add(certificateInfo.Certificate);
                            return true;
                        }
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                // In case smart card is removed or anything goes wrong
                return false;
            }
        }

        /// <summary>
        /// Copies the struct into unmanaged memory and passes a pointer to it for the certificate's
        /// handle. ProvType 0 together with the smart card provider's name points at a CNG provider
        /// instead of a legacy CSP. The buffer is freed in the finally block on every path.
        /// </summary>
        static bool SetKeyProviderInfo(X509Certificate2 cert, string keyName, int keySpec)
        {
            CRYPT_KEY_PROV_INFO info = new CRYPT_KEY_PROV_INFO
            {
                ProvName = "Microsoft Smart Card Key Storage Provider",
                ContainerName = keyName,
                Flags = 0x0,
                ProvType = 0x0,
                KeySpec = keySpec,
                ProvParams = IntPtr.Zero,
                ProvParamLen = 0
            };

            IntPtr pBuffer = IntPtr.Zero;
            try
            {
                pBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(info));
                Marshal.StructureToPtr(info, pBuffer, false);

                return CertSetCertificateContextProperty(cert.Handle, CERT_KEY_PROV_INFO_PROP_ID, 0x0, pBuffer);
            }
            finally
            {
                Marshal.FreeHGlobal(pBuffer);
            }
        }

        [DllImport("Crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CertSetCertificateContextProperty(
            IntPtr pCertContext,
            Int32 dwPropId,
            Int32 dwFlags,
            IntPtr pvData);
    }
}
