using Newtonsoft.Json;

namespace ObviFen 
{
    /// <summary>
    /// Entité demande de maintenance à distance.
    /// </summary>
    public class CsRequest : AbstractWithId
    {
        public const string STATE_REQUESTED = "REQUESTED";
        public const string STATE_ACCEPTED = "ACCEPTED";
        public const string STATE_DONE = "DONE";
        public string Token { get; set; }
        public string State { get; set; }
    }
}
