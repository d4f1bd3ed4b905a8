namespace EvtaRo.Models.RequestDtos
{
    /// <summary>
    /// Url to fetch and File path to write to; either may be null.
    /// </summary>
    public class DownloadFileRequestDto
    {
        public string? Url { get; set; }
        public string? File { get; set; }
    }
}
