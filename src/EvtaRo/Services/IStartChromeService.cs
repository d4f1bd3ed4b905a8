/*
 * Starts Chrome asynchronously for a given port and returns a success flag.
 */
namespace EvtaRo.Services
{
    public interface IStartChromeService
    {
        Task<bool> StartChrome(int port);
    }
}
