/*
 * A reply wrapping one firmware object read from the JSON payload.
 */
using ObviFen.Entity;

namespace ObviFen
{
    public class FirmwareJsonResult : AbstractJsonResult
    {
        public Firmware Firmware { get; set; }
    }
}
