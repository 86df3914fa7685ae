/*
 * A reply carrying a list of pathologies deserialized from the JSON payload.
 */
using ObviFen.Entity;
using System.Collections.Generic;

namespace ObviFen
{
    public class PathologiesListJsonResult : AbstractJsonResult
    {
        public List<Pathology> Pathologies { get; set; }
    }
}
