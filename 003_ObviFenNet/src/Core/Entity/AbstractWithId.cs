using Newtonsoft.Json;

namespace ObviFen 
{
    /// <summary>
    /// Classe abstraite contenant un attribut d'identifiant entier
    /// </summary>
    public abstract class AbstractWithId
    {
        public int ? Id { get; set; }
    }
}
