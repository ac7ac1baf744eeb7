using System.Security.Cryptography.X509Certificates;

namespace SystrayGUI.Certificates
{
    /// <summary>
    /// A certificate on the smart card together with the name of the key container that holds
    /// its private key.
    /// </summary>
    public class CertificateInfo
    {
        public CertificateInfo(X509Certificate2 certificate, string keyContainerName)
        {
            Certificate = certificate;
            KeyContainerName = keyContainerName;
        }

        public X509Certificate2 Certificate { get; }

        public string KeyContainerName { get; }

        public string Subject => Certificate.Subject;

        public string SerialNumber => Certificate.SerialNumber;
    }
}
