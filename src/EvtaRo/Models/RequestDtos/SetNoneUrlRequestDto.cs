namespace EvtaRo.Models.RequestDtos
{
    /// <summary>
    /// A null Url is stored as an empty environment variable value.
    /// </summary>
    public class SetNoneUrlRequestDto
    {
        public string? Url { get; set; }
    }
}
