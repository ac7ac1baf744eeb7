using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SystrayGUI.Certificates
{
    public static class KeyContainerUtils
    {
        /// <summary>
        /// No more keys exist in the provider, so NCryptEnumKeys returned this value.
        /// </summary>
        private const uint NTE_NO_MORE_ITEMS = 0x8009002A;

        /// <summary>If this flag is not set, information should be displayed on the screen.</summary>
        private const int NCRYPT_SILENT_FLAG = 0x00000040;

        /// <summary>
        /// The NCryptKeyName structure contains information about the name of a key.
        /// This structure is used with the NCryptEnumKeys function.
        /// </summary>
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
        /// <param name="hProvider">
        /// When this function returns, contains a pointer to the opened handle of the storage provider object.
        /// </param>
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
        private static extern uint NCryptOpenStorageProvider(
            out SafeNCryptProviderHandle hProvider,
            [MarshalAs(UnmanagedType.LPWStr)] string szProviderName,
            int flags);

        /// <summary>Frees the specified key storage property, provider, or key objects.</summary>
        /// <param name="hObject">A handle to the provider, property, or key object to free.</param>
        /// <returns>
        /// If the function succeeds, the function returns ERROR_SUCCESS.
        /// If the function fails, it returns an NTSTATUS code.
        /// </returns>
        /// <remarks>This function works for provider handles and key handles.</remarks>
        [DllImport("Ncrypt.dll", ExactSpelling = true, SetLastError = true)]
        private static extern uint NCryptFreeObject(SafeNCryptHandle hObject);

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
        /// This function allocates the ppKeyName and ppEnumState.
        /// Use the NCryptFreeBuffer function to free the ppEnumState memory when the calling application is done enumerating the states.
        /// Use the NCryptFreeBuffer function to free the ppKeyName memory when a calling application is done examining the key name structure.
        /// </param>
        /// <param name="dwFlags">
        /// Specify NCRYPT_SILENT_FLAG to use NCRYPT_SILENT_FLAG for the storage provider operation.
        /// Under these circumstances, the storage provider should not display any user interface.
        /// </param>
        [DllImport("Ncrypt.dll", ExactSpelling = true, SetLastError = true)]
        public static extern uint NCryptEnumKeys(
            SafeNCryptProviderHandle hProvider,
            [In][MarshalAs(UnmanagedType.LPWStr)] string pszScope,
            out IntPtr ppKeyName,
            ref IntPtr ppEnumState,
            int dwFlags);

        [DllImport("Ncrypt.dll", ExactSpelling = true, SetLastError = true)]
        public static extern uint NCryptFreeBuffer(IntPtr pvInput);

        /// <summary>
        /// Lists the key container names on this application's reader. Returns null if the provider
        /// cannot be opened or enumeration ends with an error other than no more items. An empty
        /// card gives an empty list.
        /// </summary>
        public static List<string> EnumerateKeyContainers()
        {
            List<string> names = new List<string>();

            SafeNCryptProviderHandle hProvider = new SafeNCryptProviderHandle();
            IntPtr ppEnumState = IntPtr.Zero;
            IntPtr ppKeyName = IntPtr.Zero;

            try
            {
                // A non-zero return is an NTSTATUS failure.
                if (NCryptOpenStorageProvider(out hProvider, "Microsoft Smart Card Key Storage Provider", 0) != 0)
                {
                    return null;
                }

                uint result = 0;
                // The scope "\\.\<reader>\" limits enumeration to the named reader. The silent
                // flag stops the provider from showing a PIN or card prompt. The loop continues
                // while each call returns success.
                while ((result = NCryptEnumKeys(hProvider, "\\\\.\\" + Branding.FullReaderName + "\\", out ppKeyName, ref ppEnumState, NCRYPT_SILENT_FLAG)) == 0)
                {
                    try
                    {
                        NCryptKeyName keyName = (NCryptKeyName)Marshal.PtrToStructure(ppKeyName, typeof(NCryptKeyName));
                        names.Add(keyName.pszName);
                    }
                    finally
                    {
                        // Each key name buffer is allocated per call and must be freed after its
                        // name is copied into a managed string.
                        if (ppKeyName != IntPtr.Zero)
                        {
                            NCryptFreeBuffer(ppKeyName);
                        }
                    }
                }

                // NTE_NO_MORE_ITEMS is the normal end of enumeration. Any other code means the
                // list may be incomplete, so null is returned.
                if (result == NTE_NO_MORE_ITEMS)
                {
                    return names;
                }

                return null;
            }
            finally
            {
                // The enumeration state is allocated by the first successful call and freed once,
                // after the loop ends.
                if (ppEnumState != IntPtr.Zero)
                {
                    NCryptFreeBuffer(ppEnumState);
                }
                // The safe handle owns the provider and frees it once when disposed.
                hProvider.Dispose();
            }
        }
    }
}
