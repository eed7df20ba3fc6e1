/*
 * Contract for building an HttpClient aimed at one license server base URI.
 */
using System;
using System.Net.Http;

namespace Garrodex.Commerce.Licensing
{
    public interface ILicensingHttpClientFactory
    {
        HttpClient CreateClient(Uri baseAddress);
    }
}
