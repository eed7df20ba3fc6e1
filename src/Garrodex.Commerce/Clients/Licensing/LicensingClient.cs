/*
 * Sends license requests to the servers the provider finds, trying them in priority order until
 * one accepts. Each attempt creates a client for that server, wraps the request in a
 * LicenseCommand and posts it as JSON to api/licensing. On a success status the body is parsed
 * through ResponseSerializer. The public methods fix the request and response types.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Garrodex.Commerce.Backend.Licensing;

namespace Garrodex.Commerce.Clients.Licensing
{
    public class LicensingClient
    {
        private readonly ILicensingHttpClientFactory _clientFactory;
        private readonly ILicenseServerProvider _licenseServerProvider;

        public LicensingClient(ILicensingHttpClientFactory clientFactory, ILicenseServerProvider licenseServerProvider)
        {
            _clientFactory = clientFactory;
            _licenseServerProvider = licenseServerProvider;
        }

        protected async Task<TResponse> SendRequest<TRequest, TResponse>(TRequest licenseRequest,
            CancellationToken cancellationToken = default)
            where TRequest : ILicenseRequest
            where TResponse : class, ILicenseResponse
        {
            var licenseServerUris = await _licenseServerProvider.GetLicenseServer().ConfigureAwait(false);

            // Materialized once, so the lazy DNS sequence is enumerated a single time and the last
            // index is known.
            var licenseServers = licenseServerUris as Uri[] ?? licenseServerUris.ToArray();
            for (var index = 0; index < licenseServers.Length; index++)
            {
                var licenseServer = licenseServers[index];
                HttpResponseMessage ret;
                try
                {
                    var httpClient = _clientFactory.CreateClient(licenseServer);

                    var command = RequestSerializer.Serialize(licenseRequest);

                    var jsonContent = JsonSerializer.Serialize(command, RequestSerializer.JsonOptions);

                    ret = await httpClient.PostAsync("api/licensing", new StringContent(jsonContent, Encoding.UTF8, "application/json"),cancellationToken).ConfigureAwait(false);

                    // A non-success status throws here and counts as a failed attempt, just like a
                    // network error.
                    ret.EnsureSuccessStatusCode();
                }
                catch
                {
                    // Errors on earlier servers are swallowed. With three servers, failures on the
                    // first two move on, and a failure on the third is rethrown to the caller.
                    if (index == licenseServers.Length - 1)
                        throw;

                    continue;
                }
                
                // Reading and parsing the body happen outside the try, so a malformed reply from a
                // reachable server is not retried elsewhere.
                var content = await ret.Content.ReadAsStringAsync().ConfigureAwait(false);

                var response = ResponseSerializer.Deserialize(content);

                // A response of another type becomes null rather than throwing.
                return response as TResponse;
            }

            // Reached only when the server list is empty.
            throw new HttpRequestException("Failed to connect to license server.");
        }

        public Task<AcquireLicenseResponse> AcquireSingleInstanceLicense(AcquireSingleInstanceLicenseRequest request)
        {
            return SendRequest<AcquireSingleInstanceLicenseRequest, AcquireLicenseResponse>(request);
        }

        public Task<VerifyLicenseResponse> VerifyLicense(VerifyLicenseRequest request)
        {
            return SendRequest<VerifyLicenseRequest, VerifyLicenseResponse>(request);
        }
    }
}
