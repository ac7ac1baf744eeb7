/*
 * Decides whether a user may log in: the server URI comes from the registry value AmaServerUri; if
 * the server is unreachable the answer is yes, and otherwise the server's license answer decides.
 */
using System.Threading.Tasks;
using NLog;
using AmaUtils;

namespace IXNOLIO.AMA.DeviceService.AmaClient
{
    public class LicenseChecker : ILicenseChecker
    {
        static readonly ILogger Log = LogManager.GetCurrentClassLogger();
        private const string AMA_SERVER_URI = "AmaServerUri";

        IRegistryService registryService;

        IAmaServerClient amaServerClient;

        public LicenseChecker(IAmaServerClient amaServerClient)
        {
            this.amaServerClient = amaServerClient;
        }

        public async Task<bool> HasLicense (string upn)
        {
            string uri = GetConfigStringProperty(AMA_SERVER_URI);
            if (!this.amaServerClient.IsAmaServerAvailable(uri))
            {
                // if we are offline we allow login (with MFA protection).
                return true;
            }
            return await this.amaServerClient.CheckLicense(upn, uri);
        }

        // For test purposes only.
        internal void SetRegistryService(IRegistryService fake)
        {
            this.registryService = fake;
        }

        private string GetConfigStringProperty(string key)
        {
            // The registry service is created on first use unless SetRegistryService supplied one
            // earlier, so that call must come before the first HasLicense.
            registryService = registryService ?? new RegistryService();

            object obj = registryService.Load(key);
            // A missing registry value becomes null and is handed on as the server URI.
            return obj?.ToString();
        }
    }
}
