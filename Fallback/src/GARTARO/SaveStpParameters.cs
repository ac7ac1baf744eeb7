/*
 * Serializes the STP and hostname under the JSON names fallbackOtp and device.
 */
using Newtonsoft.Json;

namespace Fallback.GARTARO
{
    public class SaveStpParameters
    {
        [JsonProperty("fallbackOtp")]
        public string Stp { get; set; }

        [JsonProperty("device")]
        public string Hostname { get; set; }
    }
}
