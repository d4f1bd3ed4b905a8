using Newtonsoft.Json;

namespace EvtaRo.Models
{
    /// <summary>
    /// Both tokens of a refresh reply; JwtService stores them together as a pair.
    /// </summary>
    public class TokenRefreshResponse
    {
        [JsonProperty("id_token")]
        public string IdToken { get; set; } = string.Empty;

        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; } = string.Empty;
    }
}
