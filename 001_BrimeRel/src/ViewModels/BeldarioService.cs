/*
 * Declares an empty service class whose constructor does nothing and holds no state.
 */
using BrimeRel.Models;

namespace BrimeRel.ViewModels
{
    class BeldarioService
    {
        public BeldarioService()
        {
        }
    }
}
