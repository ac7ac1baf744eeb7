using NLog;
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace Fallback.Registry
{
    /// <summary>
    /// All values live as named values under HKLM\Software\IXNOLIO, one per key label; writing
    /// needs administrator rights.
    /// </summary>
    class RegistryService : IRegistryService
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        // Delete registry key
        public void Remove(string key)
        {
            // Determine the operating system (32- or 64-bit) and 
            // set RegistyView accordingly to force 64-bit registry access.
            using (RegistryKey localKeyX64 = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
            // CreateSubKey also creates the key when it is missing, so a remove on a fresh machine
            // only logs a warning for the absent value.
            using (RegistryKey rk = localKeyX64.CreateSubKey(@"Software\IXNOLIO"))
            {
                try
                {
                    rk?.DeleteValue(key);
                }
                catch(Exception e)
                {
                    Log.Warn("Could not delete key because of " + e.Message);
                }
            }
        }

        public void Store(string key, string value)
        {
            // The value is left out of the trace: it holds the encrypted key blobs.
            Log.Trace("Storing value for " + key + "...");

            // Determine the operating system (32- or 64-bit) and 
            // set RegistyView accordingly to force 64-bit registry access.
            using (RegistryKey localKeyX64 = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
            using (RegistryKey rk = localKeyX64.CreateSubKey(@"Software\IXNOLIO"))
            {
                Log.Trace("Found key to store subkey " + (rk?.ToString() ?? "No key!"));
                rk?.SetValue(key, value);
                Log.Trace("Registryentry scucessfully written!");
            }
        }

        public object Load(string key)
        {
            // Determine the operating system (32- or 64-bit) and 
            // set RegistyView accordingly to force 64-bit registry access. 
            using (RegistryKey localKeyX64 = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
            using (RegistryKey rk = localKeyX64.OpenSubKey(@"Software\IXNOLIO"))
            {
                // A missing subkey or value both give null; callers must tell these apart from an
                // empty string themselves.
                if (rk?.GetValue(key) != null)
                    return rk.GetValue(key);
                return null;
            }
        }
    }
}
