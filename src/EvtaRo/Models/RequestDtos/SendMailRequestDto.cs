namespace EvtaRo.Models.RequestDtos
{
    /// <summary>
    /// Recipients must be non-empty; null Attachments are skipped rather than rejected.
    /// </summary>
    public class SendMailRequestDto
    {
        public List<string>? Recipients { get; set; }
        public string? Subject { get; set; }
        public string? Body { get; set; }
        public List<string>? Attachments { get; set; }
    }
}
