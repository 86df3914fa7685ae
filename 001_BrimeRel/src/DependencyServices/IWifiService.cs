namespace BrimeRel.DependencyServices
{
    /// <summary>The phone's Wi-Fi switch.</summary>
    public interface IWifiService
    {
        bool IsWifiOn();
        void SetWifiOn();
    }
}
