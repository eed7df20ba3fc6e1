/*
 * Declares license operations: reading one from a file, validating it for a product id, and
 * fetching, refreshing and storing licenses.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SAPHub.Licensing;

internal interface ILicenseService
{
    LicenseInfo ReadLicense(string licenseFile);

    LicenseState ValidateLicense(LicenseInfo license, string productId);

    Task RefreshLicenseAsync(string licenseKey, ILogger logger);

    Task<LicenseInfo> FetchLicenseAsync(string licenseKey, bool activate);

    void StoreLicense(LicenseInfo license);
}
