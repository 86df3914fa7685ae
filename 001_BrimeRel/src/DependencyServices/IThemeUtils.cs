namespace BrimeRel.DependencyServices
{
    /// <summary>Applies a theme (ThemeManager.Themes) to the platform's windows.</summary>
    public interface IThemeUtils
    {
        void ChangeToTheme(int theme);
    }
}
