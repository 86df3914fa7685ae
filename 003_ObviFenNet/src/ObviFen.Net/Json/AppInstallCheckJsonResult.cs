/*
 * An install-check reply that extends the language result with a changelog, a must_upgrade flag
 * and an integer debug value.
 */
using Newtonsoft.Json;

namespace ObviFen
{
    public class AppInstallCheckJsonResult : LanguageJsonResult
    {
        public string Changelog { get; set; }

        [JsonProperty("must_upgrade")]
        public bool MustUpgrade { get; set; }

        public int Debug { get; set; }
    }
}
