/*
 * Stores, reads and deletes string values under the HKLM subkey that
 * KeyStore.IxnolioRegistrySubKey names, where KeyStore keeps each device's protected key.
 */
using Microsoft.Win32;

namespace AMAP.Security
{
    /// <summary>
    /// Keeps the values as strings under HKLM\KeyStore.IxnolioRegistrySubKey.
    /// </summary>
    internal class RegistryService : IRegistryService
    {
        public void Remove(string key)
        {
            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(KeyStore.IxnolioRegistrySubKey, true))
            {
                // A missing subkey leaves rk null, and a missing value is ignored, so removing
                // twice does nothing.
                rk?.DeleteValue(key, false);
            }
        }

        public void Store(string key, string value)
        {
            using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(KeyStore.IxnolioRegistrySubKey))
            {
                rk.SetValue(key, value);
            }
        }

        public string Load(string key)
        {
            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(KeyStore.IxnolioRegistrySubKey))
            {
                // Gives null when the subkey or value is absent or not a string; KeyStore.LoadKey
                // reads that as no key.
                return rk?.GetValue(key) as string;
            }
        }
    }
}
