namespace EvtaRo.Models
{
    /// <summary>
    /// Parsed from a JSON string that the host API returns wrapped inside another JSON string.
    /// </summary>
    public class WebServerInfo
    {
        public bool IsValid { get; set; }
        public string? WebServerUri { get; set; }
    }
}
