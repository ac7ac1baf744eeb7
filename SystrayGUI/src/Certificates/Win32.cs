namespace SystrayGUI.Certificates
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>The Win32 helper class.</summary>
    internal static class Win32
    {
        /// <summary>
        /// No more keys exist in the provider, so NCryptEnumKeys returned this value.
        /// </summary>
        public const uint NTE_NO_MORE_ITEMS = 0x8009002A;

        /// <summary>Accessing the smart card's smart card key storage provider, so don't display the UI.</summary>
        public const uint NCRYPT_SILENT_FLAG = 0x00000040;

        /// <summary>The key property that holds the certificate of a smart card key.</summary>
        public const string NCRYPT_CERTIFICATE_PROPERTY = "SmartCardKeyCertificate";

        /// <summary>The NCryptKeyName structure contains information about the name of a key.</summary>
        /// <remarks>
        /// This structure is used with the NCryptEnumKeys function.
        /// </remarks>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct NCryptKeyName
        {
            /// <summary>A pointer to a null-terminated Unicode string that contains the name of the key.</summary>
            public string pszName;

            /// <summary>A pointer to a null-terminated Unicode string that contains the algorithm identifier of the key.</summary>
            public string pszAlgid;

            /// <summary>
            /// The value should be zero because this structure is used when enumerating keys in a CNG storage provider.
            /// In this context, the dwLegacyKeySpec value has no meaning.
            /// </summary>
            public uint dwLegacyKeySpec;

            /// <summary>
            /// The dwFlags parameter contains protection options specified by the NCryptCreatePersistedKey
            /// or NCryptOpenKey function that were used to create or open this key.
            /// </summary>
            public uint dwFlags;
        }

        /// <summary>Retrieve a handle to the storage provider object.</summary>
        /// <param name="hProvider">When this function returns, contains a pointer to the opened handle of the storage provider object.</param>
        /// <param name="szProviderName">
        /// A null-terminated Unicode string that contains the name of the storage provider to be opened.
        /// To open the default storage provider, set this parameter to null.
        /// </param>
        /// <param name="flags">Flags that modify the behavior of the function.</param>
        /// <returns>
        /// If the function succeeds, the function returns zero.
        /// If the function fails, it returns an NTSTATUS code.
        /// </returns>
        [DllImport("Ncrypt.dll", ExactSpelling = true, SetLastError = true)]
        public static extern uint NCryptOpenStorageProvider(out IntPtr hProvider, [MarshalAs(UnmanagedType.LPWStr)] string szProviderName, uint flags);

        /// <summary>Opens a handle to an existing key.</summary>
        /// <param name="hProvider">A handle to the key storage provider (KSP) that contains the existing key.</param>
        /// <param name="hKey">
        /// When this function returns, contains a pointer to the newly opened handle of the key that is stored by the key storage provider.
        /// The key handle returned by this function can be used with the functions defined by CryptoAPI.
        /// </param>
        /// <param name="keyName">
        /// A null-terminated Unicode string that contains the name of the persisted key to open.
        /// </param>
        /// <param name="legacyKeySpec">
        /// A value used only by a Microsoft cryptographic service provider (CSP) based on CryptoAPI.
        /// For CNG key providers, this parameter should be set to zero.
        /// For a description of the legacy key specification values, see the description of the dwKeySpec member of the PROV_ENUMALGS structure.
        /// </param>
        /// <param name="flags">Flags that modify the behavior of the function.</param>
        /// <returns>
        /// If the function succeeds, the function returns ERROR_SUCCESS.
        /// If the function fails, it returns an NTSTATUS code.
        /// </returns>
        [DllImport("Ncrypt.dll", ExactSpelling = true, SetLastError = true)]
        public static extern uint NCryptOpenKey(IntPtr hProvider, out IntPtr hKey, [MarshalAs(UnmanagedType.LPWStr)] string keyName, uint legacyKeySpec, uint flags);

        /// <summary>Retrieves the value of a named property for a key storage provider object.</summary>
        /// <param name="hKey">The handle of the key storage provider object to retrieve a value from.</param>
        /// <param name="property">The name of the parameter to retrieve.</param>
        /// <param name="output">
        /// A pointer to a buffer that receives the property. Can be null to obtain the size of buffer
        /// needed by pdwResult in subsequent calls to this function.
        /// </param>
        /// <param name="outputLen">The size, in bytes, of the pbOutput buffer.</param>
        /// <param name="resultLen">
        /// A pointer to a variable that receives the number of bytes copied to the pbOutput buffer, or the number
        /// of bytes needed if pbOutput is NULL.
        /// </param>
        /// <param name="flags">Flags that modify the behavior of the function.</param>
        /// <returns>
        /// If the function succeeds, the function returns ERROR_SUCCESS.
        /// If the function fails, it returns an NTSTATUS code.
        /// Note that Winerror.h defines ERROR_SUCCESS as NO_ERROR.
        /// </returns>
        [DllImport("Ncrypt.dll", ExactSpelling = true, SetLastError = true)]
        public static extern uint NCryptGetProperty(IntPtr hKey, [MarshalAs(UnmanagedType.LPWStr)] string property, byte[] output, uint outputLen, out uint resultLen, uint flags);

        /// <summary>
        /// Enumerates keys to which a user has access.
        /// This function is designed to be called multiple times,
        /// each time with enough memory to contain the key structure.
        /// The function returns the enumeration state of the next call.
        /// </summary>
        /// <param name="hProvider">A handle to the key storage provider object. This object can be created by the NCryptOpenStorageProvider function.</param>
        /// <param name="pszScope">A null-terminated Unicode string that contains the scope name or null.</param>
        /// <param name="ppKeyName">
        /// If there are no keys in the CNG KSP, this function will return NTE_NO_MORE_ITEMS.
        /// If the enumeration was successful, ppKeyName will contain a NCryptKeyName structure.
        /// To enumerate the next key, call this function again with the ppEnumState parameter.
        /// For information about enumerating CNG keys, see Enumerating Keys.
        /// Do not try to modify or free ppKeyName; the memory for this parameter is constant.
        /// </param>
        /// <param name="ppEnumState">
        /// If ppEnumState is NULL, the enumeration will start with the first key and proceed to successive keys with successive calls.
        /// If ppEnumState is a pointer to an enumeration state, the next object in that enumeration will be returned.
        /// A call of this function without (*ppEnumState == NULL) will return an error.
        /// This parameter is updated every time the function is called.
        /// This function allocates the ppKeyName and ppEnumState
        /// Use the NCryptFreeBuffer function to free the ppEnumState memory when the calling application is done enumerating the states.
        /// Use the NCryptFreeBuffer function to free the ppKeyName memory when a calling application is done examining the key name structure.
        /// </param>
        /// <param name="dwFlags">
        /// Specify NCRYPT_SILENT_FLAG to use NCRYPT_SILENT_FLAG for the storage provider operation.
        /// Under these circumstances, the storage provider should not display any user interface.
        /// </param>
        [DllImport("Ncrypt.dll", ExactSpelling = true, SetLastError = true)]
        public static extern uint NCryptEnumKeys(
            IntPtr hProvider,
            [In][MarshalAs(UnmanagedType.LPWStr)] string pszScope,
            out IntPtr ppKeyName,
            ref IntPtr ppEnumState,
            uint dwFlags);

        /// <summary>Frees the specified key storage property, provider, or key objects.</summary>
        /// <param name="hObject">A handle to the provider, property, or key object to free.</param>
        /// <returns>
        /// If the function succeeds, the function returns ERROR_SUCCESS.
        /// If the function fails, it returns an NTSTATUS code.
        /// </returns>
        /// <remarks>This function works for provider handles and key handles.</remarks>
        [DllImport("Ncrypt.dll", ExactSpelling = true, SetLastError = true)]
        public static extern uint NCryptFreeObject(IntPtr hObject);

        /// <summary>Frees the specified buffer.</summary>
        /// <param name="pvInput">A pointer to the buffer to free.</param>
        /// <returns>
        /// If the function succeeds, the function returns ERROR_SUCCESS.
        /// If the function fails, it returns an NTSTATUS code.
        /// </returns>
        [DllImport("Ncrypt.dll", ExactSpelling = true, SetLastError = true)]
        public static extern uint NCryptFreeBuffer(IntPtr pvInput);
    }
}
