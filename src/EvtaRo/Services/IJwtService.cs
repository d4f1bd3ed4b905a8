/*
 * Asynchronously reads an ID token and returns it as a string.
 */
namespace EvtaRo.Services
{
    public interface IJwtService
    {
        Task<string> ReadIdToken();
    }
}
