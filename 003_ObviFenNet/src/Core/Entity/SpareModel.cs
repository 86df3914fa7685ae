using System;
using Newtonsoft.Json;

namespace ObviFen
{
    /// <summary>
    /// Entité SpareModel, le modele attribué au manchon
    /// </summary>
    public class SpareModel : AbstractNamed
    {
        /// <summary>
        /// JSON key stays "spare_type" even if this property is renamed.
        /// </summary>
        [JsonProperty("spare_type")]
        public String SpareType { get; set; }
    }
}
