/*
 * Checks whether the server host answers a ping, and asks the server over HTTP whether a user has
 * a license. Constructing an instance replaces the process-wide ServicePointManager certificate
 * callback, so HTTPS connections made through it in this AppDomain then accept a server
 * certificate only when validation reported no policy errors. Both queries report failures as
 * false instead of throwing.
 */
using NLog;
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using AmaUtils;

namespace IXNOLIO.AMA.DeviceService.AmaClient
{
    [ExcludeFromCoverage]
    public class AmaServerClient : IAmaServerClient
    {
        static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        public AmaServerClient()
        {
            ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;
        }

        public bool IsAmaServerAvailable(string amaServerUriString)
        {
            // This runs before the try block, so a null or malformed URI string throws to the
            // caller instead of returning false.
            Uri uri = new Uri(amaServerUriString);
            string address = uri.Host;

            Ping pinger = new Ping();
            try
            {
                // Only the host is pinged, so the port and path of the server URI play no part; an
                // unresolvable name throws and is caught below.
                PingReply reply = pinger.Send(address);
                if (reply?.Status == IPStatus.Success)
                {
                    Log.Info("Seems I'm online");
                    return true;
                }
            }
            catch (Exception)
            {
                // an unreachable or unresolvable host means offline.
            }
            Log.Info("Seems I'm offline.");
            return false;
        }

        public async Task<bool> CheckLicense(string upn, string serverUri)
        {
            try
            {
                WebRequest request = WebRequest.Create(Uri.EscapeUriString($"{serverUri}/api/public/licenses/{upn}/check"));
                using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            var result = await reader.ReadToEndAsync();
                            // Any body other than true, in any letter case, counts as no license.
                            return result.Equals("true", StringComparison.OrdinalIgnoreCase);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // HTTP error statuses surface as a WebException from GetResponseAsync and end
                // here, just like network errors.
                Log.Error("Could not check license of user '" + upn + "' because of " + exception.Message);
                return false;
            }
        }

        private static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            Log.Trace("Validating certificate " + certificate.Issuer);

            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
            {
                return true;
            }

            Log.Warn($"Certificate error: {sslPolicyErrors}");

            return false;
        }
    }
}
