namespace EvtaRo.Models.RequestDtos
{
    /// <summary>
    /// Carries one file path; a null File makes every file operation throw.
    /// </summary>
    public class FileRequestDto
    {
        public string? File { get; set; }
    }
}
