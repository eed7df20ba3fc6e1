/*
 * Finds license servers through DNS SRV lookups. The parameterless call uses the machine's domain
 * and falls back to a fixed domain on any failure. The domain call tries an HTTPS service name
 * before an HTTP one. Results become base URIs ordered by SRV priority, which LicensingClient
 * tries in turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using DnsClient;
using DnsClient.Protocol;

namespace Garrodex.Commerce.Licensing
{
    public class LicenseServerProvider : ILicenseServerProvider
    {
        private readonly LookupClient _dnsClient;

        public async Task<IEnumerable<Uri>> GetLicenseServer()
        {
            try
            {
                // Any exception here goes to the fallback domain, including a failed or empty
                // lookup for this domain; exceptions from the fallback call reach the caller.
                var ownDomain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                return await GetLicenseServer(ownDomain);
            }
            catch
            {
                return await GetLicenseServer("garrodex.eu");
            }
        }

        public async Task<IEnumerable<Uri>> GetLicenseServer(string domain)
        {
            // Example: domain "Corp.Local" queries "_garrodexlics._tcp.corp.local". Answers there
            // mean HTTPS; otherwise the second name is queried and means HTTP.
            var result = await _dnsClient.QueryAsync($"_garrodexlics._tcp.{domain.ToLowerInvariant()}", QueryType.SRV).ConfigureAwait(false);
            var protocol = "https";
            if (result.Answers.Count == 0)
            {
                protocol = "http";
                result = await _dnsClient.QueryAsync($"_garrodexlic._tcp.{domain.ToLowerInvariant()}", QueryType.SRV).ConfigureAwait(false);
            }

            if (result.Answers.Count == 0)
                throw new Exception("Failed to lookup license server from DNS servers.");

            
            return result.Answers.OfType<SrvRecord>()
                .OrderBy(x => x.Priority)
                .Select(record => new Uri(
                    $"{protocol}://{record.Target.Value.TrimEnd('.')}:{record.Port}"
                ));
        }

        public LicenseServerProvider()
        {
            var options = new LookupClientOptions
            {
                UseCache = true,
                Timeout = TimeSpan.FromSeconds(5)
            };

            _dnsClient = new LookupClient(options);
            
        }

        
    }
}
