using Newtonsoft.Json;

namespace ObviFen 
{
    /// <summary>
    /// Entité point de soin, utilisée dans les soins.
    /// </summary>
    public class CarePoint : AbstractWithId
    {
        public int Position { get; set; }
        public int Duration { get; set; }
        public int Pressure { get; set; }
        [JsonProperty("spare_zone")]
        public SpareZone SpareZone { get; set; }
        [JsonProperty("systole_periodicity")]
        public int SystolePeriodicity { get; set; } = 1;
    }
}
