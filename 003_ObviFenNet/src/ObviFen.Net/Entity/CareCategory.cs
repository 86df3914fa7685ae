/*
 * A named category that holds an image value and the cares it groups, read from JSON.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace ObviFen.Entity
{
    public class CareCategory : AbstractNamed
    {
        public string Img { get; set; }

        [JsonProperty("cares")]
        public List<Care> Cares { get; set; }
    }
}
