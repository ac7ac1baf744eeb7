/*
 * Wraps Windows certificate store access and the crypt32 key-provider property for the fallback
 * flow. GetCertificate returns the first certificate in a My store whose UPN matches. It tells
 * fallback and other certificates apart by whether the provider name from GetProviderName contains
 * "Fallback". PropagateCertToStore attaches a provider and container to an issued certificate and
 * adds it to the LocalMachine My store, and RemoveOldFallbackCertificateIfExists removes a
 * certificate there by serial. GetMobileCertificate reads the CurrentUser store, impersonating the
 * current user when running as SYSTEM.
 */
using NLog;
using NewFrontiers.ProcessUtils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.X509;

namespace Fallback.Util
{
    internal class CertApiWrapper
    {
        private static readonly NLog.Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The same property id is used both to read the provider name and to write the provider
        /// link.
        /// </summary>
        public const int CERT_KEY_PROV_INFO_PROP_ID = 2;

        /// <summary>
        /// Managed mirror of the native CRYPT_KEY_PROV_INFO; sequential layout keeps the native
        /// field order so Marshal can copy it in both directions, and both strings travel as
        /// wide-character pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        struct CRYPT_KEY_PROV_INFO
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            internal string ContainerName;
            [MarshalAs(UnmanagedType.LPWStr)]
            internal string ProviderName;
            internal uint ProviderType;
            internal uint Flags;
            internal uint ProviderParameterLength;
            internal IntPtr ProviderParameters;
            internal uint KeySpec;
        };

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why setting the property failed.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        static extern bool CertSetCertificateContextProperty(IntPtr certContext,
            int propId, int flags, IntPtr data);

        [DllImport("crypt32.dll", SetLastError = true)]
        static extern bool CertGetCertificateContextProperty(IntPtr certContext,
           uint propId, IntPtr data, ref uint dataLength);

        /// <summary>
        /// Matches by exact equality of SerialNumber, the same hex form
        /// GetExistingFallbackCertificate supplied, and removes only the first match. Any error is
        /// logged as a warning and swallowed, so the caller carries on.
        /// </summary>
        public static void RemoveOldFallbackCertificateIfExists(string serialNumber)
        {
            if (string.IsNullOrEmpty(serialNumber))
            {
                Log.Info("Serial for old certificate is null or empty => skip");
                return;
            }

            try
            {
                var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                var certs = store.Certificates;
                var certsEnumerator = certs.GetEnumerator();

                while (certsEnumerator.MoveNext())
                {
                    var cert = certsEnumerator.Current;

                    if (string.Equals(cert.SerialNumber, serialNumber))
                    {
                        Log.Trace("Removing existing fallback-certificate");
                        store.Remove(cert);

                        Log.Trace("Removal of fallback-certificate is done.");
                        //only one existing fallback-certificate should be present...
                        break;
                    }
                }

                store.Close();
            }
            catch (Exception e)
            {
                Log.Warn("Could not remove existing fallback-certificate from store: " + e.Message);
            }
        }

        /// <summary>
        /// Searches the machine store and keeps only certificates whose provider name contains
        /// "Fallback".
        /// </summary>
        public static X509Certificate2 GetExistingFallbackCertificate(string upn)
        {
            return GetCertificate(upn, fallback: true, StoreLocation.LocalMachine);
        }

        public static X509Certificate2 GetMobileCertificate(string upn)
        {
            IServiceProcessHelper helper = null;

            // When the process runs as SYSTEM, the CurrentUser lookup runs while impersonating the
            // current user instead of under SYSTEM's identity.
            bool startImpersonation = string.Equals("system", Environment.UserName.ToLower());
            if (startImpersonation)
            {
                Log.Debug("Running as system => impersonating user.");
                helper = new ServiceProcessHelper();
                helper.ImpersonateCurrentUser();
            }

            X509Certificate2 certificate;
            try
            {
                // The non-fallback search also accepts certificates with no provider property,
                // since their empty name does not contain "Fallback".
                certificate = GetCertificate(upn, fallback: false, StoreLocation.CurrentUser);
            }
            finally
            {
                if (startImpersonation)
                {
                    Log.Debug("Releasing impersonation.");
                    // In a finally block, so an exception during the lookup does not leave the
                    // impersonation active.
                    bool releaseResult = helper.ReleaseImpersonation();
                    Log.Debug($"Releasing impersonation returned {releaseResult}.");
                }
            }

            return certificate;
        }

        /// <summary>
        /// The first call, with a null buffer, only fills propertyTypeLength with the size needed,
        /// and the second fills the allocated buffer. Returns an empty string when the certificate
        /// has no key provider property or the second call fails. The buffer is freed and zeroed
        /// inside the try, so the finally block frees it only when an exception skipped that step.
        /// </summary>
        public static string GetProviderName(X509Certificate2 certificate)
        {
            IntPtr pByteData = IntPtr.Zero;
            string returnVal = string.Empty;
            try
            {
                uint propertyTypeLength = 0;
                //Get the propertyTypeLength of the property with Property Type 'CERT_KEY_PROV_INFO_PROP_ID' 
                if (!CertGetCertificateContextProperty(certificate.Handle, CERT_KEY_PROV_INFO_PROP_ID, IntPtr.Zero,
                    ref propertyTypeLength))
                {
                    return returnVal;
                }

                pByteData = Marshal.AllocHGlobal((int)propertyTypeLength);

                // To obtain the key container associated with this certificate
                // and populate the CRYPT_KEY_PROV_INFO structure
                // call  the CertGetCertificateContextProperty with dwPropId set to CERT_KEY_PROV_INFO_PROP_ID second time.
                if (CertGetCertificateContextProperty(certificate.Handle, CERT_KEY_PROV_INFO_PROP_ID, pByteData,
                    ref propertyTypeLength))
                {
                    // PtrToStructure copies the provider name into a managed string, so it stays
                    // valid after the buffer is freed.
                    var certStoreProvInfo =
                        (CRYPT_KEY_PROV_INFO)Marshal.PtrToStructure(pByteData, typeof(CRYPT_KEY_PROV_INFO));

                    returnVal = certStoreProvInfo.ProviderName;
                }

                if (pByteData != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pByteData);
                    pByteData = IntPtr.Zero;
                }
            }

            finally
            {
                if (pByteData != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pByteData);
                }
            }

            return returnVal;
        }

        /// <summary>
        /// Returns null for null or empty input or when BouncyCastle finds no certificate;
        /// otherwise the parsed certificate is re-encoded as DER and loaded into X509Certificate2.
        /// </summary>
        public static X509Certificate2 GetCertificateFromBytes(byte[] certificateInBytes)
        {
            if (certificateInBytes == null || certificateInBytes.Length == 0)
            {
                return null;
            }

            X509CertificateParser parser = new X509CertificateParser();
            Org.BouncyCastle.X509.X509Certificate certificateParsed = parser.ReadCertificate(certificateInBytes);

            if (certificateParsed == null)
            {
                return null;
            }

            return new X509Certificate2(certificateParsed.GetEncoded());
        }

        /// <summary>
        /// The property is set on the in-memory certificate before Add, so the stored copy keeps
        /// the link to the provider and container. A failed set throws a Win32Exception with the
        /// last error. Every exception is rethrown as a new Exception whose message carries the
        /// original message, and InitFallbackForUserAsync catches and logs it.
        /// </summary>
        public static void PropagateCertToStore(
            byte[] certificateInBytes,
            string providerName,
            string keyContainer)
        {
            Log.Info("Propagating fallback certificate to certificate store...");
            IntPtr certProviderInfoPtr = IntPtr.Zero;

            try
            {
                X509Certificate2 certificate = GetCertificateFromBytes(certificateInBytes);

                if (certificate == null)
                {
                    Log.Warn("Could not propagate certificate as it is null!");
                    return;
                }


                // GetProviderName later reads ProviderName back from this property, so the name
                // passed here decides how ShouldSkip classifies the certificate; the name
                // Fallback.cs passes contains "Fallback".
                var certProviderInfo = new CRYPT_KEY_PROV_INFO
                {
                    ProviderName = providerName,
                    ContainerName = keyContainer,
                    ProviderType = 0,
                    Flags = 0,
                    ProviderParameterLength = 0,
                    ProviderParameters = IntPtr.Zero,
                    KeySpec = 2
                };

                // StructureToPtr allocates native copies of both strings into freshly allocated
                // memory, which is why fDeleteOld is false.
                certProviderInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CRYPT_KEY_PROV_INFO)));
                Marshal.StructureToPtr(certProviderInfo, certProviderInfoPtr, false);

                if (CertSetCertificateContextProperty(certificate.Handle, CERT_KEY_PROV_INFO_PROP_ID, 0,
                    certProviderInfoPtr))
                {
                    var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(certificate);
                    store.Close();
                }
                else
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                Log.Info("Successfully propagated fallback certificate to certificate store.");
            }
            catch (Exception e)
            {
                throw new Exception("Certificate Import failed: " + e.Message);
            }
            finally
            {
                if (certProviderInfoPtr != IntPtr.Zero)
                {
                    // DestroyStructure reads the string pointers from the block to free them, so
                    // it must run before FreeHGlobal releases the block.
                    Marshal.DestroyStructure(certProviderInfoPtr, typeof(CRYPT_KEY_PROV_INFO));
                    Marshal.FreeHGlobal(certProviderInfoPtr);
                }
            }
        }

        /// <summary>
        /// Returns null when no certificate matches. A certificate without a UPN name gives an
        /// empty string and so never matches a non-empty UPN.
        /// </summary>
        private static X509Certificate2 GetCertificate(string upn, bool fallback, StoreLocation storeLocation)
        {
            X509Certificate2 matchingCertificate = null;

            var store = new X509Store(StoreName.My, storeLocation);
            store.Open(OpenFlags.ReadOnly);
            var certs = store.Certificates;
            var certsEnumerator = certs.GetEnumerator();

            while (certsEnumerator.MoveNext())
            {
                var cert = certsEnumerator.Current;

                if (ShouldSkip(fallback, cert))
                {
                    Log.Trace(
                        "Found Fallback-certificate. Won't use it to authenticate as client.");
                    continue;
                }

                Log.Trace("Certificate with CN '" + cert.SubjectName.Name + "' and UPN " +
                          cert.GetNameInfo(X509NameType.UpnName,
                              false) + " found.");
                if (string.Equals(cert.GetNameInfo(X509NameType.UpnName, false),
                    upn))
                {
                    Log.Debug("Found certificate matching UPN in local store. Serialnumber: " +
                              cert.SerialNumber);
                    matchingCertificate = cert;
                    break;
                }
            }

            store.Close();
            return matchingCertificate;
        }

        /// <summary>
        /// Skips a certificate when its fallback status differs from the one requested. Example: a
        /// search for fallback certificates meeting a name without "Fallback" gets true == false,
        /// which is false, negated to true, so the certificate is skipped.
        /// </summary>
        private static bool ShouldSkip(bool fallback, X509Certificate2 cert)
        {
            return !(fallback == GetProviderName(cert).Contains("Fallback"));
        }
    }
}
