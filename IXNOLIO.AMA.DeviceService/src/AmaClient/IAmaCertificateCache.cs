/*
 * Caches certificate entries and card info keyed by device id and UPN, with certificates further
 * keyed by name; SSHKeyExporter lists the stored names and reads each entry's certificate bytes
 * through the concrete cache.
 */
using System.Collections.Generic;

namespace IXNOLIO.AMA.DeviceService.AmaClient
{
    public interface IAmaCertificateCache
    {
        void AddCertificate(string certificateName, string deviceId, string upn, AmaCertificateCacheEntry certificate);
        void RemoveCertificate(string certficateName, string deviceId, string upn);
        AmaCertificateCacheEntry GetCertificate(string certificateName, string deviceId, string upn);
        List<string> GetStoredCertificateNames(string deviceId, string upn);
        void SetCardInfo(CardInfo cardInfo, string deviceId, string upn);
        CardInfo GetCardInfo(string deviceId, string upn);
    }
}
