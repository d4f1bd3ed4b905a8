namespace EvtaRo.Models.RequestDtos
{
    /// <summary>
    /// Both tokens default to empty when the field is absent from the body.
    /// </summary>
    public class SetIdTokenRequestDto
    {
        public string IdToken { get; set; } = string.Empty;
        public string RefreshToken { get; set; } = string.Empty;
    }
}
