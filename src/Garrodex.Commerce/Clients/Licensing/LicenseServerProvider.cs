/*
 * Finds license server addresses through DNS SRV lookups, first under the machine's domain and, if
 * that fails, under a fixed domain. A first service name is tried and its records map to https. If
 * it has no answers, a second name is tried and its records map to http. Records are ordered by
 * SRV priority and turned into base URIs built from each record's host and port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using DnsClient;
using DnsClient.Protocol;

namespace Garrodex.Commerce.Clients.Licensing
{
    public interface ILicenseServerProvider
    {
        Task<IEnumerable<Uri>> GetLicenseServer();
        Task<IEnumerable<Uri>> GetLicenseServer(string domain);
    }

    public class LicenseServerProvider : ILicenseServerProvider
    {
        private readonly LookupClient _dnsClient;

        public async Task<IEnumerable<Uri>> GetLicenseServer()
        {
            try
            {
                // Any exception here, including the lookup for this domain throwing, falls back to
                // the fixed domain below.
                var domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                return await GetLicenseServer(domain).ConfigureAwait(false);
            }
            catch
            {
                return await GetLicenseServer("garrodex.eu").ConfigureAwait(false);
            }
        }

        public async Task<IEnumerable<Uri>> GetLicenseServer(string domain)
        {

            // The domain is lower-cased before it is put into the query name.
            var result = await _dnsClient
                .QueryAsync($"_garrodexlics._tcp.{domain.ToLowerInvariant()}", QueryType.SRV)
                .ConfigureAwait(false);

            var protocol = "https";

            if (result.Answers.Count == 0)
            {
                protocol = "http"; // Fallback: Try not secure endpoint
                result = await _dnsClient.QueryAsync($"_garrodexlic._tcp.{domain.ToLowerInvariant()}", QueryType.SRV)
                    .ConfigureAwait(false);
            }
               

            if (result.Answers.Count == 0) // Also Fallback failed
                throw new Exception("Failed to lookup license server from DNS servers.");

            // Only priority orders the records; weight is ignored. Answers that are not SRV
            // records are dropped, so the sequence can be empty despite the count check. A
            // trailing dot on the target is trimmed, and the sequence is evaluated lazily.
            return result.Answers.OfType<SrvRecord>().OrderBy(x => x.Priority)
                .Select(record => new Uri($"{protocol}://{record.Target.Value.TrimEnd('.')}:{record.Port}"));

        }

        public LicenseServerProvider()
        {
            // Answers are cached, and each query waits at most five seconds.
            _dnsClient = new LookupClient(new LookupClientOptions {UseCache = true, Timeout = TimeSpan.FromSeconds(5)});
        }
    }
}
