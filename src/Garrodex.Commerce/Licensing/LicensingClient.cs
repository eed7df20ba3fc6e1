/*
 * Sends typed license requests to the servers found by the provider, trying each in priority order
 * until one replies with a success status. Each request is wrapped in a type-tagged command and
 * posted as JSON to "api/licensing". The reply is unwrapped by its own tag and cast to the
 * expected response type.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Garrodex.Commerce.Licensing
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

        protected async Task<TResponse> SendRequest<TRequest, TResponse>(TRequest licenseRequest, CancellationToken cancellationToken = default (CancellationToken)) where TRequest : ILicenseRequest where TResponse : class,ILicenseResponse
        {
            // Lookup failures from the provider are not caught here and reach the caller.
            var licenseServers = (await _licenseServerProvider.GetLicenseServer())
                .ToArray();
            for (var index = 0; index < licenseServers.Length; index++)
            {
                var licenseServer = licenseServers[index];
                HttpResponseMessage response;
                try
                {
                    var client = _clientFactory.CreateClient(licenseServer);

                    var commandBody = JsonConvert.SerializeObject(RequestSerializer.Serialize(licenseRequest));

                    response = await client.PostAsync("api/licensing",
                        new StringContent(commandBody, Encoding.UTF8, "application/json"), cancellationToken).ConfigureAwait(false);

                    response.EnsureSuccessStatusCode();
                }
                catch
                {
                    // Failover: with three servers where the first two fail, the third is tried;
                    // if the last one fails too, its exception is rethrown.
                    if (index == licenseServers.Length - 1) throw;

                    continue;
                }

                // The body is read only after a success status; the result is null when the
                // reply's tag names a type other than TResponse.
                return ResponseSerializer.Deserialize(await response.Content.ReadAsStringAsync()) as TResponse;
            }

            // Reached only when the provider returns no URIs.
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
