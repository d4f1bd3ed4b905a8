namespace EvtaRo.Models.RequestDtos
{
    /// <summary>
    /// Request body holding the single URL to open.
    /// </summary>
    public class OpenUrlRequestDto
    {
        public string? Url { get; set; }
    }
}
