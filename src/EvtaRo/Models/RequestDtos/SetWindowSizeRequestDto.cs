namespace EvtaRo.Models.RequestDtos
{
    /// <summary>
    /// Title finds the Chrome window; Width and Height are passed to the resize unchanged.
    /// </summary>
    public class SetWindowSizeRequestDto
    {
        public string? Title { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }
}
