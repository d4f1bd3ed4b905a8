/*
 * Takes an ID token with its refresh token asynchronously and returns a success flag.
 */
namespace EvtaRo.Services
{
    public interface ISessionService
    {
        Task<bool> SetIdToken(string idToken, string refreshToken);
    }
}
