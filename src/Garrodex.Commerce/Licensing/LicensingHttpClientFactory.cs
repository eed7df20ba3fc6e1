/*
 * Creates a fresh HttpClient per call, so relative paths such as "api/licensing" resolve against
 * the given server URI.
 */
using System;
using System.Net.Http;

namespace Garrodex.Commerce.Licensing
{
    public class LicensingHttpClientFactory : ILicensingHttpClientFactory
    {
        public HttpClient CreateClient(Uri baseAddress)
        {
            return new HttpClient
            {
                BaseAddress = baseAddress
            };
        }
    }
}
