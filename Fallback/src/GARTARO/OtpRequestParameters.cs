using Newtonsoft.Json;

namespace Fallback.GARTARO
{
    /// <summary>
    /// The server's answer to an OTP request: the one-time password the CA accepts as challenge
    /// password, and the SCEP URL of that CA.
    /// </summary>
    public class OtpRequestParameters
    {
        [JsonProperty("otp")]
        public string Otp { get; set; }

        [JsonProperty("caUrl")]
        public string CaUrl { get; set; }
    }
}
