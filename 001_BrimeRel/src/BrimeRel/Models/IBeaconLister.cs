namespace BrimeRel.Models
{
    /// <summary>A view model told when the console's beacon is found (SessionPageViewModel, AfterSalesServiceViewModel).</summary>
    public interface IBeaconLister
    {
        void OnBeaconFound();
    }
}
