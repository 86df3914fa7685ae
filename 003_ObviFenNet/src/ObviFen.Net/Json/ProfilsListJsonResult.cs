/*
 * A reply carrying a list of Profil objects from the JSON payload.
 */
using ObviFen.Entity;
using System.Collections.Generic;

namespace ObviFen
{
    public class ProfilsListJsonResult : AbstractJsonResult
    {
        public List<Profil> Profils { get; set; }
    }
}
