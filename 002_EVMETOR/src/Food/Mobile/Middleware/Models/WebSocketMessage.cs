/*
 * Maps the abbreviated JSON keys of a WebSocket message onto readable properties: the sender's
 * identity, the table session, a dish number, another user's identity, and flags for clearing,
 * first link and order submission.
 */
using Newtonsoft.Json;

namespace EVMETOR.Food.Mobile.Middleware.Models
{
    public class WebSocketMessage
    {
        /// <summary>
        /// Only the JsonProperty string fixes the wire key, so renaming a property is harmless but
        /// editing that string breaks peers.
        /// </summary>
        [JsonProperty("ui")]
        public string UserIdentity { get; set; }

        [JsonProperty("ti")]
        public string TableSessionId { get; set; }

        [JsonProperty("d")]
        public string DishNo { get; set; }

        [JsonProperty("clear")]
        public bool Clear { get; set; }

        [JsonProperty("fl")]
        public bool FirstLink { get; set; }

        [JsonProperty("oui")]
        public string OtherUi { get; set; }

        [JsonProperty("submit")]
        public bool SubmitOrder { get; set; }
    }
}
