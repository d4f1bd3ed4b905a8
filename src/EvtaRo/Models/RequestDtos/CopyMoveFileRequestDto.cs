namespace EvtaRo.Models.RequestDtos
{
    /// <summary>
    /// Source and destination paths; either may be null when the request omits it.
    /// </summary>
    public class CopyMoveFileRequestDto
    {
        public string? Src { get; set; }
        public string? Dest { get; set; }
    }
}
