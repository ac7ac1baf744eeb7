/*
 * Server checks used by LicenseChecker: a synchronous reachability test and an async license
 * query.
 */
using System.Threading.Tasks;

namespace IXNOLIO.AMA.DeviceService.AmaClient
{
    public interface IAmaServerClient
    {
        bool IsAmaServerAvailable(string amaServerUriString);
        Task<bool> CheckLicense(string upn, string serverUri);
    }
}
