namespace BrimeRel.DependencyServices
{
    /// <summary>The phone's accessibility (screen reader) service.</summary>
    public interface IAccessibility
    {
        void AnnounceAccessibility(string text);
        bool IsActivated();
    }
}
