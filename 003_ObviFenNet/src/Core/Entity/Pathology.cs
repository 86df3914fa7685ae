namespace ObviFen 
{
    /// <summary>
    /// Entité pathologie.
    /// </summary>
    public class Pathology : AbstractNamed
    {
    }
}
