namespace BrimeRel.Models
{
    /// <summary>Line colours of the duration list (MyCareTime.LineColor): a gradient line, and the white one that ends the list.</summary>
    public static class ELineColor
    {
        public const int DEGRADE = 1;
        public const int DEGRADE_WHITE = 2;
    }
}
