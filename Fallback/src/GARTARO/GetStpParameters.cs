using Newtonsoft.Json;

namespace Fallback.GARTARO
{
    /// <summary>
    /// Names the machine whose stored code is requested; JSON names as in SaveStpParameters.
    /// </summary>
    public class GetStpParameters
    {
        [JsonProperty("device")]
        public string Hostname { get; set; }
    }
}
