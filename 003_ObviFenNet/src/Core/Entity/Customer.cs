/*
 * Customer account with email, first and last names, a newsletter flag and a credit balance read
 * from the nb_credit JSON key.
 */
using Newtonsoft.Json;

namespace ObviFen 
{
    /// <summary>
    /// Entité client.
    /// </summary>
    public class Customer : AbstractWithId
    {
        public string Email { get; set; }
        public string Firstname { get; set; }
        public string Lastname { get; set; }
        public bool NewsLetter { get; set; }
        [JsonProperty("nb_credit")]
        public int NbCredit { get; set; }

    }
}
