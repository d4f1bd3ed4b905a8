namespace EvtaRo.Models.RequestDtos
{
    /// <summary>
    /// Title is the window title searched for; a null Title makes the lookup throw.
    /// </summary>
    public class FindMeRequestDto
    {
        public string? Title { get; set; }
    }
}
