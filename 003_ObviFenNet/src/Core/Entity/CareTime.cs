using Newtonsoft.Json;

namespace ObviFen 
{
    /// <summary>
    /// Entité durée de soin.
    /// </summary>
    public class CareTime : AbstractWithId
    {
        public int Time { get; set; }

        [JsonProperty("nb_credit")]
        public int NbCredit { get; set; }
    }
}
