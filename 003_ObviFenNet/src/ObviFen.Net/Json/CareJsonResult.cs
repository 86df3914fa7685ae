/*
 * A reply wrapping a single care object read from the JSON payload.
 */
using ObviFen.Entity;

namespace ObviFen
{
    public class CareJsonResult : AbstractJsonResult
    {
        public Care Care { get; set; }
    }
}
