using Newtonsoft.Json;

namespace EvtaRo.Models
{
    public class TokenExchangeResponse
    {
        /// <summary>
        /// Mapped from the snake_case access_token field; other reply fields are dropped.
        /// </summary>
        [JsonProperty("access_token")]
        public string? AccessToken { get; set; }
    }
}
