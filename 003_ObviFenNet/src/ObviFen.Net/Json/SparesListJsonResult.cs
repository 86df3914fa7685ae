/*
 * A reply carrying a list of spares from the JSON payload.
 */
using ObviFen.Entity;
using System.Collections.Generic;

namespace ObviFen
{
    public class SparesListJsonResult : AbstractJsonResult
    {
        public List<Spare> Spares { get; set; }
    }
}
