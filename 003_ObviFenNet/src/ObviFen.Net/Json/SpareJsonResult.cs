/*
 * A reply wrapping a single spare object from the JSON payload.
 */
using Newtonsoft.Json;

namespace ObviFen
{
    public class SpareJsonResult : AbstractJsonResult
    {
        public Spare Spare { get; set; }
    }
}
