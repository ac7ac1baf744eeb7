using System;
using System.Runtime.InteropServices;

namespace IXNOLIO.AMA.DeviceService
{
    /// <summary>
    /// Tells whether a user is logged on at the console, through the Terminal Services API.
    /// </summary>
    internal static class SessionChecker
    {
        private const uint NoSession = 0xFFFFFFFF;
        private const int WTSUserName = 5;

        [DllImport("Kernel32")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode)]
        private static extern bool WTSQuerySessionInformation(IntPtr server, uint sessionId, int infoClass, out IntPtr buffer, out uint bytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr memory);

        /// <summary>
        /// True when the active console session has a user name.
        /// </summary>
        public static bool DoesActiveSessionExist()
        {
            uint sessionId = WTSGetActiveConsoleSessionId();
            if (sessionId == NoSession || !WTSQuerySessionInformation(IntPtr.Zero, sessionId, WTSUserName, out IntPtr buffer, out _))
            {
                return false;
            }

            string userName = Marshal.PtrToStringUni(buffer);
            WTSFreeMemory(buffer);
            return !string.IsNullOrEmpty(userName);
        }
    }
}
