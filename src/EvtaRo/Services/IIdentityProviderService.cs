/*
 * For an account code, it asynchronously reads an MFA flag, exchanges an ID token and refreshes
 * tokens.
 */
using EvtaRo.Models;

namespace EvtaRo.Services
{
    public interface IIdentityProviderService
    {
        Task<bool> GetMfaFlag(string accountCode);
        Task<TokenExchangeResponse> ExchangeIdToken(string accountCode, string idToken);
        Task<TokenRefreshResponse> RefreshTokens(string accountCode, string refreshToken);
    }
}
