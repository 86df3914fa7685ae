/*
 * Care definition that takes its name and description from AbstractNamed and adds a list of
 * CarePoint steps, a reference pressure, CareTime options with their credit costs, a credit count,
 * two image strings and a category, read from snake_case JSON keys.
 */
using System.Collections.Generic;
using ObviFen.Entity;
using Newtonsoft.Json;

namespace ObviFen 
{
    /// <summary>
    /// Entité soin.
    /// </summary>
    public class Care : AbstractNamed
    {
        [JsonProperty("care_points")]
        public List<CarePoint> CarePoints { get; set; }
        [JsonProperty("ref_pressure")]
        public int RefPressure { get; set; }
        public List<CareTime> Times { get; set; }
        [JsonProperty("stay_credits")]
        public long StayCredits { get; set; }
        public string Img1 { get; set; }
        public string Img2 { get; set; }
        [JsonProperty("care_category")]
        public CareCategory CareCategory { get; set; }
    }
}
