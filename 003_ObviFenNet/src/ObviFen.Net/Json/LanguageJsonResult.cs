/*
 * A reply giving a language code plus string-keyed translation and URL maps; the install-check
 * reply extends it.
 */
using System.Collections.Generic;

namespace ObviFen
{
    public class LanguageJsonResult : AbstractJsonResult
    {
        public string Isolang { get; set; }
        public Dictionary<string, string> Translations { get; set; }
        public Dictionary<string, string> Urls { get; set; }
    }
}
