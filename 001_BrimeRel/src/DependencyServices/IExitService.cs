namespace BrimeRel.DependencyServices
{
    /// <summary>Ends the application: Quit closes it, Kill ends its process.</summary>
    public interface IExitService
    {
        void Quit();
        void Kill();
    }
}
