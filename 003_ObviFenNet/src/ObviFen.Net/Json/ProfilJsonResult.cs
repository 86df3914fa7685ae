/*
 * A reply wrapping a single Profil object from the JSON payload.
 */
using ObviFen.Entity;

namespace ObviFen
{
    public class ProfilJsonResult : AbstractJsonResult
    {
        public Profil Profil { get; set; }
    }
}
