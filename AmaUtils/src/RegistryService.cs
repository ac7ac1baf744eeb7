using Microsoft.Win32;

namespace AmaUtils
{
    /// <summary>
    /// Reads and writes the product's settings under HKLM\SubKey.
    /// </summary>
    public class RegistryService : IRegistryService
    {
        /// <summary>
        /// The product key, the same one the service gives AMAP's KeyStore and the tray program's
        /// Branding.RegKey names.
        /// </summary>
        public const string SubKey = @"SOFTWARE\AirID VIRTUAL";

        public string Load(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SubKey))
            {
                return key?.GetValue(name)?.ToString() ?? string.Empty;
            }
        }

        public void Store(string name, string value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SubKey))
            {
                key.SetValue(name, value);
            }
        }

        public void Remove(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SubKey, true))
            {
                key?.DeleteValue(name, false);
            }
        }
    }
}
