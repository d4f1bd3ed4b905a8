namespace EvtaRo.Models.RequestDtos
{
    /// <summary>
    /// Request body for printing: a file path plus its settings string.
    /// </summary>
    public class PrintRequestDto
    {
        public string? File { get; set; }
        public string? Settings { get; set; }
    }
}
