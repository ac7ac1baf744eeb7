using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace AmaUtils
{
    /// <summary>
    /// Facts about this PC: its UUID and the smart card removal policy.
    /// </summary>
    public class SystemConfiguration
    {
        private static readonly SystemConfiguration Instance = new SystemConfiguration();

        private SystemConfiguration()
        {
            // The UUID is derived from the machine name (MD5), so it stays the same on every start
            // and the phone and the transports compute the same value.
            using (var md5 = MD5.Create())
            {
                SystemUuid = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant())));
            }
        }

        public static SystemConfiguration GetInstance()
        {
            return Instance;
        }

        public Guid SystemUuid { get; }

        /// <summary>
        /// The bytes of the UUID in reverse order as uppercase hex, as they appear in advertisement
        /// data: its written byte order reversed, not Guid.ToByteArray's mixed order.
        /// </summary>
        public string SystemUuidAsReverseString()
        {
            byte[] bytes = SystemUuid.ToString("N").ToByteArray();
            Array.Reverse(bytes);
            return bytes.ToHex();
        }

        /// <summary>
        /// True when the smart card removal policy (Winlogon ScRemoveOption) is "1", lock
        /// workstation.
        /// </summary>
        public bool ShouldLockOnScRemoval()
        {
            using (RegistryKey winlogon = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon"))
            {
                return winlogon?.GetValue("ScRemoveOption") as string == "1";
            }
        }
    }
}
