/*
 * Declares a logon by UPN, domain and PIN that returns a Windows status code.
 */
using static Fallback.Logon.OSCalls;

namespace Fallback.Logon
{
    internal interface ILogonHelper
    {
        WinStatusCodes LogonUser(string upn, string domain, string pin);
    }
}
