/*
 * Zone of a spare given by a reference number, a pocket range bounded by first_pocket and
 * last_pocket, and one controlled pocket index.
 */
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace ObviFen
{
    public class SpareZone : AbstractWithId
    {
        public int Refzone { get; set; }
        [JsonProperty("first_pocket")]
        public int FirstPocket { get; set; }
        [JsonProperty("last_pocket")]
        public int LastPocket { get; set; }
        [JsonProperty("controlled_pocket")]
        public int ControlledPocket { get; set; }
    }
}
