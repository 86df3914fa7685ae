namespace BrimeRel.DependencyServices
{
    /// <summary>The installed application's name and version, and the store page to upgrade it.</summary>
    public interface IAppVersion
    {
        string GetVersion();
        string GetApkName();
        void SearchUpgrade();
        string GetUserVersion();
    }
}
