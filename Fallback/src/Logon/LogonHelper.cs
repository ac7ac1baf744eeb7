/*
 * Performs an interactive logon through the Local Security Authority, using a Kerberos logon
 * buffer built from a UPN, domain and PIN, and returns the resulting NT status. It opens an
 * untrusted LSA connection and looks up the id of the Negotiate package. It then calls
 * LsaLogonUser with that id and the buffer, and releases the token, the profile buffer and the
 * connection. Errors while connecting or looking up the package are thrown as Win32Exception,
 * while a failed logon is reported only through the returned status.
 */
using System;
using System.ComponentModel;
using NLog;
using static Fallback.Logon.OSCalls;

namespace Fallback.Logon
{
    class LogonHelper : ILogonHelper
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns STATUS_SUCCESS (0) when the logon succeeds and otherwise the raw NT status from
        /// LsaLogonUser, so callers must compare against the enum rather than catch an exception.
        /// </summary>
        public WinStatusCodes LogonUser(string upn, string domain, string pin)
        {
            Log.Debug("Doing background login for user " + upn);
            // The using block encloses the LsaLogonUser call because that call reads the package's
            // KerbInteractiveLogonPtr, which must remain valid until the call returns.
            using (var package = new KerberosAuthenticationPackage(upn, domain, pin))
            {
                //register a lsa session
                var statusCode = LsaConnectUntrusted(out var lsaHandle);
                // LsaNtStatusToWinError maps the NT status to a Win32 error code, which
                // Win32Exception turns into a readable message.
                if (statusCode != WinStatusCodes.STATUS_SUCCESS)
                {
                    throw new Win32Exception((int)LsaNtStatusToWinError(statusCode));
                }

                // The try begins only after a successful connect, so the finally block deregisters
                // only a handle that was actually opened.
                try
                {
                    //look up the negotiate authentication package
                    uint authenticationPackage;
                    using (var packageName = new LsaStringWrapper("Negotiate"))
                    {
                        statusCode = LsaLookupAuthenticationPackage(lsaHandle, ref packageName.LsaString, out authenticationPackage);
                        if (statusCode != WinStatusCodes.STATUS_SUCCESS)
                        {
                            throw new Win32Exception((int)LsaNtStatusToWinError(statusCode));
                        }
                    }

                    // create a token source
                    using (var originString = new LsaStringWrapper("AMA-Fallback"))
                    {
                        // do lsalogonuser
                        TOKEN_SOURCE tokSource = new TOKEN_SOURCE("AMA");
                        IntPtr token = IntPtr.Zero;
                        uint profileBufferLength = 0;
                        long logonId;
                        IntPtr profileBuffer = IntPtr.Zero;
                        WinStatusCodes subStatus;
                        QUOTA_LIMITS quotas;

                        // The token and profile buffer are released and the substatus is
                        // discarded, so only the status reaches the caller.
                        statusCode = LsaLogonUser(
                            lsaHandle,
                            ref originString.LsaString,
                            SecurityLogonType.Interactive,
                            authenticationPackage,
                            package.KerbInteractiveLogonPtr,
                            (uint)package.Length,
                            IntPtr.Zero,
                            ref tokSource, out profileBuffer,
                            out profileBufferLength,
                            out logonId,
                            out token,
                            out quotas, out subStatus);
                        if (token != IntPtr.Zero)
                        {
                            CloseHandle(token);
                        }
                        if (profileBuffer != IntPtr.Zero)
                        {
                            LsaFreeReturnBuffer(profileBuffer);
                        }
                    }
                }
                finally
                {
                    // Runs even when the package lookup throws, so the connection opened by
                    // LsaConnectUntrusted is released on every path.
                    LsaDeregisterLogonProcess(lsaHandle);
                }
                // At this point statusCode can only hold the LsaLogonUser result, because every
                // earlier non-success status has already thrown.
                return statusCode;
            }
        }
    }
}
