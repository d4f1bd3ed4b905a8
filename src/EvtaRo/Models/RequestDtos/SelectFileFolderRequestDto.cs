namespace EvtaRo.Models.RequestDtos
{
    /// <summary>
    /// Null Operation, Title and Filter become empty strings; a missing FilterIndex becomes 0.
    /// </summary>
    public class SelectFileFolderRequestDto
    {
        public string? Operation { get; set; }
        public string? Title { get; set; }
        public string FolderPath { get; set; } = string.Empty;
        public string? Filter { get; set; }
        public int? FilterIndex { get; set; }
    }
}
