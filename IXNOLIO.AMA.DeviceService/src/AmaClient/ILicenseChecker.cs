/*
 * Asks asynchronously whether a user, given by UPN, holds a license.
 */
using System.Threading.Tasks;

namespace IXNOLIO.AMA.DeviceService.AmaClient
{
    public interface ILicenseChecker
    {
        Task<bool> HasLicense (string upn);
    }
}
