/*
 * A reply wrapping one request object stored under the cs_request JSON key.
 */
using ObviFen.Entity;
using Newtonsoft.Json;

namespace ObviFen
{
    public class CsRequestJsonResult : AbstractJsonResult
    {
        [JsonProperty("cs_request")]
        public CsRequest CsRequest { get; set; }
    }
}
