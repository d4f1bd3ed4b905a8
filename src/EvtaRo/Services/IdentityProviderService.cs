/*
 * Calls an identity provider over HTTP for three things: whether an account uses MFA, exchanging
 * an ID token for tokens, and refreshing tokens. Each call uses the configured
 * IdentityProviderBaseUri, or the built-in default when that is null, empty or whitespace, with a
 * fresh client from the factory. The MFA check returns false and the exchange returns null on a
 * non-success status, while the refresh throws with the response body as its message. Only success
 * bodies are deserialized, with Newtonsoft.Json.
 */
using EvtaRo.Models;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System.Net.Http.Headers;

namespace EvtaRo.Services
{
    public class IdentityProviderService : IIdentityProviderService
    {
        private const string DEFAULT_IDENTITY_PROVIDER_BASE_URI = "https://identity-provider.example";
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IOptions<AppSettings> _appSettings;

        public IdentityProviderService(IHttpClientFactory httpClientFactory, IOptions<AppSettings> appSettings)
        {
            _httpClientFactory = httpClientFactory;
            _appSettings = appSettings;
        }

        public async Task<bool> GetMfaFlag(string accountCode)
        {
            var baseUri = _appSettings.Value.IdentityProviderBaseUri;
            if(string.IsNullOrWhiteSpace(baseUri))
            {
                baseUri = DEFAULT_IDENTITY_PROVIDER_BASE_URI;
            }

            // The account code forms part of the path; the body is read as a JSON boolean, e.g.
            // the text true gives true.
            var uri = $"{baseUri}/client-setup/{accountCode}/has-mfa";
            using var httpClient = _httpClientFactory.CreateClient();
            var result = await httpClient.GetAsync(uri);

            if(!result.IsSuccessStatusCode)
            {
                return false;
            }

            var resultContent = await result.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<bool>(resultContent);
        }

        public async Task<TokenExchangeResponse?> ExchangeIdToken(string accountCode, string idToken)
        {
            var baseUri = _appSettings.Value.IdentityProviderBaseUri;
            if (string.IsNullOrWhiteSpace(baseUri))
            {
                baseUri = DEFAULT_IDENTITY_PROVIDER_BASE_URI;
            }
            // Both values travel in the query string of a GET; a non-success status gives null,
            // not an exception.
            var uri = $"{baseUri}/accesstoken?clientId={accountCode}&idToken={idToken}";
            using var httpClient = _httpClientFactory.CreateClient();
            var result = await httpClient.GetAsync(uri);

            if (!result.IsSuccessStatusCode)
            {
                return null;
            }

            var resultContent = await result.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<TokenExchangeResponse>(resultContent);
        }

        public async Task<TokenRefreshResponse?> RefreshTokens(string accountCode, string refreshToken)
        {
            var baseUri = _appSettings.Value.IdentityProviderBaseUri;
            if (string.IsNullOrWhiteSpace(baseUri))
            {
                baseUri = DEFAULT_IDENTITY_PROVIDER_BASE_URI;
            }

            // Posts the OAuth 2.0 refresh_token grant as form-urlencoded fields, with the account
            // code as client_id.
            var uri = $"{baseUri}/token";
            var request = new HttpRequestMessage(HttpMethod.Post, uri);

            var requestData = new FormUrlEncodedContent(
            [
                new KeyValuePair<string, string>("grant_type", "refresh_token"),
                new KeyValuePair<string, string>("refresh_token", refreshToken),
                new KeyValuePair<string, string>("client_id", accountCode)
            ]);

            using var httpClient = _httpClientFactory.CreateClient();
            request.Content = requestData;
            // The Accept header asks for a JSON reply, which is what TokenRefreshResponse is read
            // from.
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            var response = await httpClient.SendAsync(request);

            // Unlike the other two calls, failure throws with the server's error body as the
            // message; JwtService.RefreshToken catches this and turns it into null.
            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync();
                throw new Exception(error);
            }

            var resultContent = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<TokenRefreshResponse>(resultContent);
        }
    }
}
