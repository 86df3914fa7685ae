/*
 * Named device model pointing to its SpareModel, with a credit count and a spare type kept as a
 * string.
 */
using Newtonsoft.Json;

namespace ObviFen
{
    public class DeviceModel : AbstractNamed
    {
        [JsonProperty("spare_model")]
        public SpareModel SpareModel { get; set; }
        [JsonProperty("stay_credits")]
        public long StayCredits { get; set; }
        [JsonProperty("spare_type")]
        public string SpareType { get; set; }
    }

}
