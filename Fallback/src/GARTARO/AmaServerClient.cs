using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NLog;

namespace Fallback.GARTARO
{
    /// <summary>
    /// Talks JSON over HTTP to the server at the base URI each call is given: OTP and CA URL for a
    /// user, and the codes (STPs) that protect the user's TPM key, kept per user and device.
    /// </summary>
    public class AmaServerClient : IGartaroServerClient
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public async Task<OtpRequestParameters> RequestOtp(string upn, string serverUri)
        {
            string response = await SendAsync("POST", FallbackUri(serverUri, upn, "otp"), null);
            return JsonConvert.DeserializeObject<OtpRequestParameters>(response);
        }

        public async Task<bool> SendTpmStp(string upn, string serverUri, SaveStpParameters parameters)
        {
            try
            {
                string response = await SendAsync("PUT", FallbackUri(serverUri, upn, "stp"), JsonConvert.SerializeObject(parameters));
                return JsonConvert.DeserializeObject<bool>(response);
            }
            catch (WebException e)
            {
                Log.Error("Could not send STP of user '" + upn + "' because of " + e.Message);
                return false;
            }
        }

        public async Task<string> RequestOldStp(string upn, string serverUri, GetStpParameters parameters)
        {
            string response = await SendAsync("POST", FallbackUri(serverUri, upn, "stp/old"), JsonConvert.SerializeObject(parameters));
            return JsonConvert.DeserializeObject<string>(response);
        }

        private static string FallbackUri(string serverUri, string upn, string resource)
        {
            return $"{serverUri}/api/public/fallback/{Uri.EscapeDataString(upn)}/{resource}";
        }

        /// <summary>
        /// Sends the JSON body (none when null) and returns the response body; an error status
        /// throws WebException.
        /// </summary>
        private static async Task<string> SendAsync(string method, string uri, string json)
        {
            WebRequest request = WebRequest.Create(uri);
            request.Method = method;
            request.ContentType = "application/json";
            byte[] body = Encoding.UTF8.GetBytes(json ?? string.Empty);
            using (Stream stream = await request.GetRequestStreamAsync())
            {
                await stream.WriteAsync(body, 0, body.Length);
            }

            using (WebResponse response = await request.GetResponseAsync())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return await reader.ReadToEndAsync();
            }
        }
    }
}
