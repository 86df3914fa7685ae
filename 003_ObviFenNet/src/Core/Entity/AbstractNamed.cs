using Newtonsoft.Json;

namespace ObviFen 
{
    /// <inheritdoc />
    /// <summary>
    /// Classe mère des élement comportant un nom et une description.
    /// </summary>
    public abstract class AbstractNamed : AbstractWithId
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
