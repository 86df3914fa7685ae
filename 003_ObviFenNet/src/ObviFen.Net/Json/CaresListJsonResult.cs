/*
 * A reply carrying a list of cares, matched by property name because there is no JsonProperty
 * override.
 */
using ObviFen.Entity;
using System.Collections.Generic;

namespace ObviFen
{
    public class CaresListJsonResult : AbstractJsonResult
    {
        public List<Care> Cares { get; set; }
    }
}
