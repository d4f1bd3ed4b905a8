/*
 * Reads the current ID token from a user environment variable and, once it has expired, renews it
 * with the stored refresh token through the identity provider service. The new ID and refresh
 * tokens are handed to the session service before the new ID token is returned. The HasMfa setting
 * decides which variable holds the ID token. A missing refresh token, a missing account code or a
 * failed refresh is logged and gives null instead of an exception.
 */
using EvtaRo.Helpers;
using EvtaRo.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.IdentityModel.Tokens.Jwt;


namespace EvtaRo.Services
{
    public class JwtService : IJwtService
    {
        private readonly IEnvironmentHelper _environmentHelper;
        private readonly IIdentityProviderService _identityProviderService;
        private readonly ISessionService _sessionService;
        private readonly IOptions<AppSettings> _appSettings;
        private readonly ILogger<JwtService> _logger;
        const string RefreshTokenKey = "FennotraRefreshToken";

        public JwtService(IEnvironmentHelper environmentHelper, IIdentityProviderService identityProviderService, ISessionService sessionService, IOptions<AppSettings> appSettings, ILogger<JwtService> logger)
        {
            _environmentHelper = environmentHelper;
            _identityProviderService = identityProviderService;
            _sessionService = sessionService;
            _appSettings = appSettings;
            _logger = logger;
        }

        public async Task<string?> ReadIdToken()
        {
            // HasMfa true reads the MFA token variable, false the browser token variable.
            var variableName = _appSettings.Value.HasMfa? "FennotraIdToken" : "FennotraBrowserIdToken";
            var idToken = _environmentHelper.GetUserEnvironmentVariable(variableName);
            return await ValidateToken(idToken);
        }
        
        private async Task<string?> ValidateToken(string? idToken)
        {
            if (string.IsNullOrEmpty(idToken))
            {
                return null;
            }

            // ReadJwtToken only parses the token without validating it, and the single check is
            // ValidTo against the current UTC time; a token that expired one second ago goes down
            // the refresh path.
            var handler = new JwtSecurityTokenHandler();
            var jwt = handler.ReadJwtToken(idToken);
            if (jwt == null || jwt.ValidTo < DateTime.UtcNow)
            {
                var refreshToken = _environmentHelper.GetUserEnvironmentVariable(RefreshTokenKey);
                if (string.IsNullOrEmpty(refreshToken))
                {
                    _logger.LogWarning("token refresh failed, no refresh token");
                    return null;
                }
                // The refresh call needs the account code as its client id, so without one no
                // refresh is tried.
                var accountCode = _environmentHelper.GetAccountCodeFromEnvironmentVariable();

                if (string.IsNullOrEmpty(accountCode))
                {
                    _logger.LogWarning("token refresh failed, no account code set");
                    return null;
                }

                var refreshResult = await RefreshToken(accountCode, refreshToken);
                if (refreshResult == null)
                {
                    _logger.LogWarning("Refresh token failed, falling back to ID token");
                    return null;
                }

                // The refreshed pair is passed to the session service before the new ID token is
                // returned to the caller.
                await _sessionService.SetIdToken(refreshResult.IdToken, refreshResult.RefreshToken);

                return refreshResult?.IdToken;
            }

            return idToken;
        }

        /// <summary>
        /// Wraps RefreshTokens so its exception on a non-success response is logged and becomes
        /// null, which ValidateToken treats as a failed refresh.
        /// </summary>
        private async Task<TokenRefreshResponse?> RefreshToken(string accountCode, string refreshToken)
        {
            try
            {
                return await _identityProviderService.RefreshTokens(accountCode, refreshToken);
            }
            catch(Exception ex)
            {
                _logger.LogError("Error refreshing token " + ex.Message);
                return null;
            }
        }
    }
}
