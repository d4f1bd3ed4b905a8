/*
 * Saves the id token and refresh token handed over by the web app as user environment variables
 * through IEnvironmentHelper. The id token's variable name is chosen from HasMfa, which
 * StartChromeService sets on the shared AppSettings before Chrome opens.
 */
using EvtaRo.Helpers;
using EvtaRo.Models;
using Microsoft.Extensions.Options;

namespace EvtaRo.Services
{
    public class SessionService : ISessionService
    {
        /// <summary>
        /// The refresh token keeps this one name whether or not the Client ID uses MFA.
        /// </summary>
        private const string RefreshTokenKey = "FennotraRefreshToken";
        private readonly IEnvironmentHelper _environmentHelper;
        private readonly IOptions<AppSettings> _appSettings;

        public SessionService(IEnvironmentHelper environmentHelper, IOptions<AppSettings> appSettings)
        {
            _environmentHelper = environmentHelper;
            _appSettings = appSettings;
        }

        // stored where JwtService reads them at the next start
        public Task<bool> SetIdToken(string idToken, string refreshToken)
        {
            // HasMfa is read at call time, so a Client ID with MFA gets FennotraIdToken and one
            // without gets FennotraBrowserIdToken, and the other variable is left untouched.
            var variableName = _appSettings.Value.HasMfa ? "FennotraIdToken" : "FennotraBrowserIdToken";
            _environmentHelper.SetUserEnvironmentVariable(variableName, idToken);
            _environmentHelper.SetUserEnvironmentVariable(RefreshTokenKey, refreshToken);
            // The result is always true; an exception from the setter propagates instead of
            // becoming false.
            return Task.FromResult(true);
        }
    }
}
