namespace EvtaRo.Models.RequestDtos
{
    /// <summary>
    /// Urls to fetch and the target Folder. The list itself may be null, not only empty.
    /// </summary>
    public class DownloadMultipleFilesRequestDto
    {
        public List<string>? Urls { get; set; }
        public string? Folder { get; set; }
    }
}
