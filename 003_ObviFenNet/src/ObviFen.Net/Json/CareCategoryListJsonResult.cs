/*
 * A reply carrying the list of care categories found under the care_categories JSON key.
 */
using ObviFen.Entity;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace ObviFen
{
    public class CareCategoryListJsonResult : AbstractJsonResult
    {
        [JsonProperty("care_categories")]
        public List<CareCategory> CareCategories { get; set; }
    }
}
