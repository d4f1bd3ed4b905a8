namespace EvtaRo.Models
{
    /// <summary>
    /// Every string setting may be null when not configured; HasMfa defaults to false.
    /// </summary>
    public class AppSettings
    {
        public string? HostApiBaseUri { get; set; }
        public string? HostApiAccessToken { get; set; }
        public string? IdentityProviderBaseUri { get; set; }
        public bool HasMfa { get; set; }
        public string? ChromePath { get; set; }
        public string? AppOrigin { get; set; }
    }
}
