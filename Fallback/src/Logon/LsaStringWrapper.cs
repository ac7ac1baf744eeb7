/*
 * Holds an ANSI copy of a string in unmanaged memory inside an LSA_STRING, and frees that copy on
 * Dispose or on finalization.
 */
using System;
using System.Runtime.InteropServices;

namespace Fallback.Logon
{
    internal class LsaStringWrapper : IDisposable
    {
        public OSCalls.LSA_STRING LsaString;

        public LsaStringWrapper(string value)
        {
            // Length and MaximumLength both take the string's character count, which excludes the
            // terminator that StringToHGlobalAnsi appends.
            LsaString = new OSCalls.LSA_STRING
            {
                Length = (ushort)value.Length,
                MaximumLength = (ushort)value.Length,
                Buffer = Marshal.StringToHGlobalAnsi(value)
            };
        }

        ~LsaStringWrapper()
        {
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
        }
        private void Dispose(bool disposing)
        {
            // Zeroing Buffer after freeing it makes a repeated Dispose do nothing.
            if (LsaString.Buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(LsaString.Buffer);
                LsaString.Buffer = IntPtr.Zero;
            }

            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }
    }
}
