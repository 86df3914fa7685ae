namespace BrimeRel.Models
{
    /// <summary>Names the APP's assembly, where ImageSource.FromResource finds the embedded images.</summary>
    public class ImageResourceExtension
    {
    }
}
