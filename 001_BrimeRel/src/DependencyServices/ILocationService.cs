using System.Threading.Tasks;

namespace BrimeRel.DependencyServices
{
    /// <summary>The phone's location (GPS) setting, which a BLE scan needs.</summary>
    public interface ILocationService
    {
        bool GetGPSStatus();
        Task<bool> RequestGPS();
    }
}
