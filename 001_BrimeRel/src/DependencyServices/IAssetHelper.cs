using System.IO;

namespace BrimeRel.DependencyServices
{
    /// <summary>Reads a file shipped in the application's assets.</summary>
    public interface IAssetHelper
    {
        Stream GetAssetPath(string filename);
    }
}
