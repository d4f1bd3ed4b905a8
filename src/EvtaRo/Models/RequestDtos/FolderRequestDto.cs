namespace EvtaRo.Models.RequestDtos
{
    /// <summary>
    /// Folder path for reading or creating; null throws InvalidOperationException.
    /// </summary>
    public class FolderRequestDto
    {
        public string? Folder { get; set; }
    }
}
