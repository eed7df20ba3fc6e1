/*
 * Splits licensing into a narrow validity check and a fuller service for loading, activating,
 * verifying and saving licenses; LicenseService implements both.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace SAPHub.Licensing;

internal interface ILicenseCheckService
{
    LicenseState ValidateLicense(string sysId);

    /// <summary>
    /// Set once a check returns Valid, so later checks skip validation.
    /// </summary>
    bool Validated { get; }
}

internal interface ILicenseService
{
    License GetLicenseFromFile(string fileName);
    LicenseState ValidateLicense(License license, string sysId);
    IEnumerable<string> GetLicensedSystems();
    Task VerifyAndUpdateLicense(string sysId, ILogger log);
    Task<License> RequestLicenseActivation(string sysId, bool evaluation);
    void SaveLicense(License license);
    License GetCustomerLicense();
}
