/*
 * Asynchronously fetches web server information for an account code.
 */
using EvtaRo.Models;

namespace EvtaRo.Services
{
    public interface IHostApiService
    {
        Task<WebServerInfo> GetWebserverInfo(string accountCode);
    }
}
