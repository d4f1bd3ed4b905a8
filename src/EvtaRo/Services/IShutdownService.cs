/*
 * Stops monitoring and sets a delay given in seconds.
 */
namespace EvtaRo.Services
{
    public interface IShutdownService
    {
        void StopMonitoring();
        void SetDelay(int seconds);
    }
}
