namespace EvtaRo.Models
{
    /// <summary>
    /// Posted to the host API; Token repeats the AccessToken header value.
    /// </summary>
    public class WebServerUriRequest
    {
        public string? AccountCode { get; set; }
        public string? Token { get; set; }
    }
}
