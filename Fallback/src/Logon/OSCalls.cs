/*
 * Declares the native Windows entry points, enums and structures the logon code uses to talk to
 * secur32, advapi32 and kernel32. The structures mirror native layouts, with strings described by
 * byte lengths plus a pointer or offset. TOKEN_SOURCE fills in its own name and identifier when it
 * is constructed. Status results arrive as WinStatusCodes, which names only success; any other
 * value passes through as its raw number and can be converted with LsaNtStatusToWinError.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.ComponentModel;
using System.Text;

namespace Fallback.Logon
{
    public class OSCalls
    {
        public enum WinErrors : uint { NO_ERROR = 0 }
        /// <summary>
        /// Only zero is named; any other status is still carried as its numeric value.
        /// </summary>
        public enum WinStatusCodes : uint { STATUS_SUCCESS = 0 }
        /// <summary>
        /// Numbering starts at 2 and each later member counts up by one, so Network is 3, Unlock is
        /// 7 and CachedUnlock is 13.
        /// </summary>
        public enum SecurityLogonType : int
        {
            Interactive = 2,
            Network,
            Batch,
            Service,
            Proxy,
            Unlock,
            NetworkCleartext,
            NewCredentials,
            RemoteInteractive,
            CachedInteractive,
            CachedRemoteInteractive,
            CachedUnlock
        }
        /// <summary>
        /// Members count up from 2 to 5 (SERVICE), then the numbering jumps: UNLOCK is 7,
        /// NETWORK_CLEARTEXT is 8 and NEW_CREDENTIALS is 9.
        /// </summary>
        public enum WinLogonType : int
        {
            LOGON32_LOGON_INTERACTIVE = 2,
            LOGON32_LOGON_NETWORK,
            LOGON32_LOGON_BATCH,
            LOGON32_LOGON_SERVICE,
            LOGON32_LOGON_UNLOCK = 7,
            LOGON32_LOGON_NETWORK_CLEARTEXT,
            LOGON32_LOGON_NEW_CREDENTIALS
        }

        /// <summary>
        /// Length and MaximumLength are byte counts of the ANSI text that Buffer points to.
        /// </summary>
        public struct LSA_STRING
        {
            public UInt16 Length;
            public UInt16 MaximumLength;
            public IntPtr Buffer;
        }

        public struct TOKEN_SOURCE
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] SourceName; // TOKEN_SOURCE_LENGTH is 8.
            public UInt64 SourceIdentifier;

            /// <summary>
            /// The name is encoded with code page 1252 into a fixed 8-byte array. For example,
            /// "AMA" fills bytes 0 to 2 and leaves the remaining five bytes zero, while a name
            /// longer than 8 bytes makes GetBytes throw because the destination array is too small.
            /// </summary>
            public TOKEN_SOURCE(string name)
            {
                this.SourceName = new byte[8]; 
                Encoding.GetEncoding(1252).GetBytes(name, 0, name.Length, this.SourceName, 0);
                // The parameterless Win32Exception reads the last Win32 error, which is captured
                // here because AllocateLocallyUniqueId is declared with SetLastError.
                if (!OSCalls.AllocateLocallyUniqueId(out this.SourceIdentifier))
                {
                    throw new Win32Exception();
                }
            }
        } 

        public struct QUOTA_LIMITS { public UIntPtr PagedPoolLimit, NonPagedPoolLimit, MinimumWorkingSetSize, MaximumWorkingSetSize, PagefileLimit; public Int64 TimeLimit; } 

        /// <summary>
        /// Length is the UTF-16 byte count without a terminator, and MaximumLength adds 2 bytes for
        /// one. For example, "abc" gives 6 and 8.
        /// </summary>
        public struct UNICODE_STRING
        {
            public UNICODE_STRING(string str, int offset)
            {
                this.Length = (short)(str.Length * 2);
                this.MaximumLength = (short)(this.Length + 2);
                // Offset takes the place of the native Buffer pointer and is pointer-sized, so the
                // struct keeps the native field widths.
                this.Offset = (IntPtr)offset;
            }

            public short Length { get; set; }
            public short MaximumLength { get; set; }
            public IntPtr Offset { get; set; }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct KERB_CERTIFICATE_LOGON
        {
            public Int32 MessageType;
            public UNICODE_STRING DomainName;
            public UNICODE_STRING UserName;
            public UNICODE_STRING Pin;
            public UInt32 Flags;
            public UInt32 KspDataLength;
            public IntPtr KspDataOffset;
        }

        /// <summary>
        /// Pack = 1 removes all padding, so the struct is exactly 40 bytes: two 4-byte fields, the
        /// 8-byte Wow64 slot, then six 4-byte fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct KERB_SMARTCARD_KSP_INFO
        {
            public UInt32 KspInfoLen;
            public UInt32 MessageType;
            public UInt64 SpaceHolderForWow64;
            public UInt32 Flags;
            public UInt32 KeySpec;
            public UInt32 CardNameOffset;
            public UInt32 ReaderNameOffset;
            public UInt32 ContainerNameOffset;
            public UInt32 KSPNameOffset;
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        public static extern WinErrors LsaNtStatusToWinError(WinStatusCodes status);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool AllocateLocallyUniqueId(out UInt64 luid);

        /// <summary>
        /// Returns nonzero on success.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int CloseHandle(IntPtr objectHandle);

        /// <summary>
        /// Pass IntPtr.Zero for localGroups to add no extra groups. On success, the caller owns the
        /// returned token and profile buffer and must close or free them.
        /// </summary>
        [DllImport("secur32.dll")]
        public static extern WinStatusCodes LsaLogonUser(
            [In] IntPtr lsaHandle,
            [In] ref LSA_STRING originName,
            [In] SecurityLogonType logonType,
            [In] UInt32 authenticationPackage,
            [In] IntPtr authenticationInformation,
            [In] UInt32 authenticationInformationLength,
            [In] IntPtr localGroups,
            [In] ref TOKEN_SOURCE sourceContext,
            out IntPtr profileBuffer,
            out UInt32 profileBufferLength,
            out Int64 logonId, // LUID
            out IntPtr token,
            out QUOTA_LIMITS quotas,
            out WinStatusCodes subStatus
            );

        /// <summary>
        /// Frees buffers that LSA functions allocate, such as the profile buffer returned by
        /// LsaLogonUser.
        /// </summary>
        [DllImport("secur32.dll")]
        public static extern WinStatusCodes LsaFreeReturnBuffer(
            [In] IntPtr buffer
            );

        [DllImport("secur32.dll")]
        public static extern WinStatusCodes LsaConnectUntrusted(
            out IntPtr lsaHandle
            );

        [DllImport("secur32.dll")]
        public static extern WinStatusCodes LsaDeregisterLogonProcess(
            [In] IntPtr lsaHandle
            );

        [DllImport("secur32.dll")]
        public static extern WinStatusCodes LsaLookupAuthenticationPackage(
            [In] IntPtr lsaHandle,
            [In] ref LSA_STRING packageName,
            out UInt32 authenticationPackage
            );

        /// <summary>
        /// RtlMoveMemory handles overlapping source and destination ranges correctly.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
        public static extern void CopyMemory(
            IntPtr destination,
            IntPtr source,
            UInt32 length);

        /// <summary>
        /// Writes the fill byte into each of the given number of bytes at destination.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "RtlFillMemory")]
        public static extern void FillMemory(
            IntPtr destination,
            UInt32 length,
            byte fill);
    }
}
