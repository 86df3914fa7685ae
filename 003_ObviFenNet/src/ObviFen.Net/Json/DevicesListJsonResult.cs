/*
 * A reply carrying a list of devices under the default property name.
 */
using ObviFen.Entity;
using System.Collections.Generic;

namespace ObviFen
{
    public class DevicesListJsonResult : AbstractJsonResult
    {
        public List<Device> Devices { get; set; }
    }
}
