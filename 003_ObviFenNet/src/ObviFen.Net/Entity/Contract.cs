/*
 * A contract record with a reference, a business plan, an included token count and an offline
 * flag, mapped from snake_case JSON keys.
 */
using Newtonsoft.Json;

namespace ObviFen.Entity
{
    public class Contract : AbstractWithId
    {
        public string Reference { get; set; }

        [JsonProperty("business_plan")]
        public string BusinessPlan { get; set; }

        [JsonProperty("included_token")]
        public int IncludedToken { get; set; }

        [JsonProperty("allow_offline")]
        public bool AllowOffline { get; set; }
    }
}
