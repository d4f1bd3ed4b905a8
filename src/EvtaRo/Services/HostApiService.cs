/*
 * Asks a host API for the web server details of an account. The base address comes from a machine
 * environment variable, or else from the configured HostApiBaseUri. With neither set the lookup is
 * skipped and null is returned. The access token goes both in a request header and in the JSON
 * body, and a non-success status also yields null.
 */
using EvtaRo.Helpers;
using EvtaRo.Models;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System.Text;

namespace EvtaRo.Services
{
    public class HostApiService : IHostApiService
    {
        private const string HOST_API_KEY = "HostApiBase";
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IEnvironmentHelper _environmentHelper;
        private readonly IOptions<AppSettings> _appSettings;

        public HostApiService(IHttpClientFactory httpClientFactory, IEnvironmentHelper environmentHelper, IOptions<AppSettings> appSettings)
        {
            _httpClientFactory = httpClientFactory;
            _environmentHelper = environmentHelper;
            _appSettings = appSettings;
        }
  
        public async Task<WebServerInfo?> GetWebserverInfo(string accountCode)
        {
            // The machine environment variable takes precedence; configuration is read only when
            // it is null or empty.
            var hostApi = _environmentHelper.GetMachineEnvironmentVariable(HOST_API_KEY);
            if(string.IsNullOrEmpty(hostApi))
            {
                hostApi = _appSettings.Value.HostApiBaseUri;
                // if not defined, skip this
                if(string.IsNullOrEmpty(hostApi))
                {
                    return null;
                }
            }

            // A missing configured token falls back to the constant string rather than sending
            // null.
            var accessToken = _appSettings.Value.HostApiAccessToken ?? "<host-api-access-token>";
            var uri = $"{hostApi}/api/GetFennotraServerEndpoint";
            using var httpClient = _httpClientFactory.CreateClient();
            httpClient.DefaultRequestHeaders.Add("AccessToken", accessToken);

            var request = new WebServerUriRequest
            {
                AccountCode = accountCode,
                Token = accessToken,
            };

            var result = await httpClient.PostAsync(uri, new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json"));
            if (!result.IsSuccessStatusCode)
            {
                return null;
            }

            var resultContent = await result.Content.ReadAsStringAsync();
            // The response body is a JSON string whose content is itself JSON, so it is
            // deserialized twice: first into a string, then that string into WebServerInfo.
            var responseData = JsonConvert.DeserializeObject<string>(resultContent);
            return JsonConvert.DeserializeObject<WebServerInfo>(responseData);
        }
    }
}
