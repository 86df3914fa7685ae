/*
 * A reply that pairs a device with a firmware object from the same JSON payload.
 */
using ObviFen.Entity;

namespace ObviFen
{
    public class DeviceJsonResult : AbstractJsonResult
    {
        public Device Device { get; set; }
        public Firmware Firmware { get; set; }
    }
}
