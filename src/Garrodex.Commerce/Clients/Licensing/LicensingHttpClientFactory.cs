/*
 * Creates an HttpClient whose base address is the chosen license server, so relative paths resolve
 * against it. Each call returns a new client.
 */
using System;
using System.Net.Http;

namespace Garrodex.Commerce.Clients.Licensing
{
    public interface ILicensingHttpClientFactory
    {
        HttpClient CreateClient(Uri baseAddress);
    }

    public class LicensingHttpClientFactory : ILicensingHttpClientFactory
    {
        public HttpClient CreateClient(Uri baseAddress)
        {
            return new HttpClient{BaseAddress = baseAddress};
        }
    }
}
