/*
 * Wraps one firmware build file and, unlike the other reply types here, extends no base result
 * class.
 */
using ObviFen.Entity;

namespace ObviFen
{
    public class FirmwareBuildFileJsonResult
    {
        public FirmwareBuildFile FirmwareBuildFile { get; set; }
    }
}
