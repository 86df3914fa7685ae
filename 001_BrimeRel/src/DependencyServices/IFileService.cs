namespace BrimeRel.DependencyServices
{
    /// <summary>The application's folders: its data folder and the firmware folder (also where the logs go).</summary>
    public interface IFileService
    {
        string[] GetFirmwareFiles();
        string GetPath();
        string GetFwPath();
    }
}
