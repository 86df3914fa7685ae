/*
 * Debug and Info each take a tag and a message; DeleteOldFile clears earlier log files.
 */
namespace BrimeRel.DependencyServices
{
    /// <summary>The platform log (App.Log).</summary>
    public interface ILogService
    {
        void Debug(string tag, string message);
        void Info(string tag, string message);
        void DeleteOldFile();
    }
}
