/*
 * Contract for finding license server URIs, for the machine's own domain or a named one.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Garrodex.Commerce.Licensing
{
    public interface ILicenseServerProvider
    {
        Task<IEnumerable<Uri>> GetLicenseServer();
        Task<IEnumerable<Uri>> GetLicenseServer(string domain);
    }
}
