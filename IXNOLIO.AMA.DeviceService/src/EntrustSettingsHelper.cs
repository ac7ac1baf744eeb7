using System;
using AmaUtils;
using IXNOLIO.AMA.DeviceService.AmaClient;
using Microsoft.Win32;
using NLog;

namespace IXNOLIO.AMA.DeviceService
{
    /// <summary>
    /// Switches the Entrust PKI between software keys and the product's key storage provider. The
    /// registry value EntrustPki of the product key names the HKLM key of the Entrust settings.
    /// </summary>
    internal static class EntrustSettingsHelper
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private const string SoftwareProvider = "Microsoft Software Key Storage Provider";
        private const string AmaProvider = "AirID VIRTUAL Key Storage Provider";

        /// <summary>
        /// Takes "entrust software" or "entrust ama"; answers "ok" or what went wrong.
        /// </summary>
        public static string ProcessCommand(string command)
        {
            string provider;
            switch (command)
            {
                case "entrust software":
                    provider = SoftwareProvider;
                    break;
                case "entrust ama":
                    provider = AmaProvider;
                    break;
                default:
                    return "Unknown command: " + command;
            }

            string entrustKey = new RegistryService().Load("EntrustPki");
            if (string.IsNullOrEmpty(entrustKey))
            {
                return "The Entrust PKI settings are not configured.";
            }

            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(entrustKey))
                {
                    key.SetValue(AmaCertificateSynchronization.KSP_REGISTRY_KEY, provider);
                }

                Log.Info($"Entrust PKI now uses '{provider}'.");
                return "ok";
            }
            catch (Exception e)
            {
                Log.Warn(e, "Could not change the Entrust PKI settings: " + e.Message);
                return e.Message;
            }
        }
    }
}
