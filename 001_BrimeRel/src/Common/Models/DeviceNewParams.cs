using SQLite;

namespace BrimeRel.Models
{
    /**
     * \ingroup parent
     * \struct DeviceNewParams
     * \brief    The console settings kept per console (audio, PID), as the server's device params hold them.
     */
    public class DeviceNewParams
    {
        [PrimaryKey, NotNull]
        public string MAC { get; set; }
        public string Audio { get; set; }
        public string P { get; set; }
        public string I { get; set; }
    }
}
