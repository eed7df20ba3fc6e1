using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Garrodex.Commerce.Backend.Licensing;
using Garrodex.Commerce.Clients.Licensing;
using Microsoft.Extensions.Logging;

namespace SAPHub.Licensing;

/// <summary>
/// Serves both the one-shot check used at runtime and the management operations; every license file
/// lives under the data path as SAP_&lt;sysId&gt;.lic, with the customer license as
/// customer_license.lic.
/// </summary>
internal class LicenseService : ILicenseCheckService, ILicenseService
{
    private readonly IFileSystemService _fileSystemService;
    /// <summary>
    /// Once true it stays true for the lifetime of this instance, so later checks skip file reads
    /// and time lookups.
    /// </summary>
    public bool Validated { get; private set; }

    public LicensingClient LicensingClient = new(new LicensingHttpClientFactory(), new LicenseServerProvider());

    public LicenseService(IFileSystemService fileSystemService)
    {
        _fileSystemService = fileSystemService;
    }

    public License GetLicenseFromFile(string fileName)
    {
        // Read License file
        var buffer = _fileSystemService.ReadAllBytes(fileName);

        // An empty file yields an unparsed empty license instead of calling Parse on no data.
        if (buffer.Length == 0) return new License(buffer);
        
        // Parse can return null, so callers always get a License object and test Empty rather than
        // null.
        var license = new License(buffer).Parse();

        // Parse file and return License class
        return license ?? new License();
    }

    [Obfuscation(Feature = "virtualization", Exclude = false)]
    private DateTime GetCurrentDateTime()
    {
        //try to get DateTime from Google
        var currentDateTime = GetDateTimeViaHttp("http://www.google.com");
        // DateTime.MinValue is the failure marker from GetDateTimeViaHttp, so any real header date
        // wins over the fallback.
        if (currentDateTime != DateTime.MinValue)
            return currentDateTime;

        //Check DateTime by checking WindowsUpdates
        currentDateTime = GetDateTimeViaHttp("http://windowsupdate.microsoft.com");
        // With no connection to either host the local clock decides expiry, so expiry then depends
        // on the machine's own time.
        return currentDateTime != DateTime.MinValue
            ? currentDateTime
            : //still return local time if there is no connection
            DateTime.Now;
    }

    [Obfuscation(Feature = "virtualization", Exclude = false)]
    public static string GetProductVersion()
    {
        var asm = typeof(LicenseService).Assembly;
        // The GitVersion field is read by reflection; when the type or field is missing, or
        // reflection throws, major stays "0" and the assembly version is used instead.
        string major = "0";
        try
        {
            //This is set by GitVersion
            major = asm.GetType("GitVersionInformation")
                ?.GetField("Major")
                ?.GetValue(null) as string 
                    ?? "0";
        }
        catch (Exception e)
        {
            // ignored
        }

        if (major == "0")
            major = asm.GetName().Version?.Major.ToString() ?? "0";

        // Only the major number is compared, so 3.1 and 3.7 both produce "3.x" and share a
        // license.
        return $"{major}.x";
    }

    [Obfuscation(Feature = "virtualization", Exclude = false)]
    public LicenseState ValidateLicense(string sysId)
    {
        // Only a Valid result is cached; Expired or Invalid are re-evaluated on every call so a
        // newly saved license is picked up.
        if (Validated)
            return LicenseState.Valid;
            
        var state = ValidateLicense(GetLicense(sysId), sysId);

        if (state == LicenseState.Valid)
            Validated = true;
        return state;
    }

    [Obfuscation(Feature = "virtualization", Exclude = false)]
    public LicenseState ValidateLicense(License license, string sysId)
    {
        //license file not found

        if (license == null)
            return LicenseState.Invalid;

        //license file invalid
        if (license.Empty)
            return LicenseState.Invalid;

        //sysId in license file is invalid
        if (!license.HasInstanceKey)
        {
            // A license with a customer number but no instance key is a customer license, which
            // must first be activated for a system.
            if (!license.HasCustomerNo)
                return LicenseState.Invalid;
                
            return LicenseState.ActivationRequired;
        }

        if (sysId != license.InstanceKey)
            return LicenseState.Invalid;

        if (!license.HasVersion)
            return LicenseState.Invalid;

        // The license version must equal the major-version string exactly, e.g. "3.x", so a major
        // upgrade invalidates existing licenses.
        if (license.Version != GetProductVersion())
            return LicenseState.Invalid;

        // A license without an expiration date never expires.
        if (!license.HasExpirationDate)
            return LicenseState.Valid;

        //compare expiration date to checked world time
        var timeToExpire = license.ExpirationDate - GetCurrentDateTime();

        // An expiration date equal to the current time still counts as valid, because zero days
        // passes the check.
        return timeToExpire.TotalDays >= 0 ? LicenseState.Valid : LicenseState.Expired;
    }

    /// <summary>
    ///     Returns a <see cref="DateTime"></see> from an HTTP Url
    /// </summary>
    private static DateTime GetDateTimeViaHttp(string url)
    {
        try
        {
            var http = new HttpClient();
            // A HEAD request is enough because only the Date response header is read.
            var responseTask = http.SendAsync(new(HttpMethod.Head, url));
            
            // Waits at most 40 seconds; the timeout exception is caught below and turned into the
            // MinValue failure marker.
            if (!responseTask.Wait(TimeSpan.FromSeconds(40)))
                throw new TimeoutException();
                
            var response = responseTask.Result;
            var result = response.Headers.Date;
            if (result.HasValue)
            {
                // The header is UTC-based; converting to local time keeps it comparable with the
                // local-time fallback.
                return result.Value.LocalDateTime;
            }
        }
        catch (Exception)
        {
            // ignored
        }

        return DateTime.MinValue;
    }

    public IEnumerable<string> GetLicensedSystems()
    {
        _fileSystemService.EnsureDirectoryExists(_fileSystemService.GetDataPath());

        // File names must be exactly 7 characters, the four-character "SAP_" prefix plus a
        // three-character system ID, e.g. "SAP_ABC" gives "ABC"; any other length is skipped.
        return _fileSystemService.GetFiles(_fileSystemService.GetDataPath(), "SAP_*.lic")
            .Select(Path.GetFileNameWithoutExtension)
            .Where(x => !string.IsNullOrWhiteSpace(x) && x.Length == 7)
            .Select(x => x.Substring(4, x.Length - 4));
    }

    public async Task VerifyAndUpdateLicense(string sysId, ILogger log)
    {
        //check offline license
        var license = GetLicense(sysId) ?? new License();
        // Without a local license nothing is verified or requested, so the later validity check
        // reports the failure itself.
        if (license.Empty)  //no license present should not trigger action in license checks
            return;

        var localState = ValidateLicense(license, sysId);

        //
        // Check general state of license (offline)
        //
        switch (localState)
        {
            case LicenseState.Valid:

                //
                // The local license seems to be valid.
                // Check the state of license in the online license system.

                try
                {
                    var serverCheck = await LicensingClient.VerifyLicense(new()
                    {
                        LicenseData = license.LicenseData
                    });

                    switch (serverCheck.Status)
                    {
                        case LicenseStatus.Valid:
                        // Revoked-with-replacement and replaced licenses are left alone here; the
                        // local copy is kept.
                        case LicenseStatus.RevokedWithReplacement:
                        case LicenseStatus.Replaced:
                            return;

                        //
                        // License is still valid, but should be replaced by a new one.
                        //
                        case LicenseStatus.Replaceable:
                            // Renewal only starts when fewer than 20 days remain, e.g. 25 days
                            // left returns, 15 days left falls through to renewal.
                            if (serverCheck.ExpirationDate - DateTime.Now > TimeSpan.FromDays(20)) //check time to end of validity
                                return;                                            //should be replaced, but has still enough time

                            break;
                        
                        case LicenseStatus.RevokedWithoutReplacement:
                            //
                            // License has been revoked, so it is removed locally.
                            RemoveLicenseAfterCheck(sysId);
                            log.LogError("License has been disabled and was removed.\nPlease contact support.");
                            break;

                        case LicenseStatus.NotFound:
                            RemoveLicenseAfterCheck(sysId);
                            log.LogError("License has been detected as expired on License Server, but not locally.\nLicense has been removed. Please contact support.");
                            break;

                        // An unknown status throws, but the catch below only logs it at debug
                        // level and renewal is still attempted.
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
                catch (Exception ex)
                {
                    //
                    // License server could not verify the license
                    //
                    log.LogDebug(ex, "Failed to verify license by license server.");
                }

                // Every path reaching this point, including a server that could not be reached,
                // continues to the renewal request.
                break; //license failed so try to renew

            case LicenseState.ActivationRequired:
                //do nothing let license check fail with appropriate message.
                return;

            case LicenseState.Expired:
            case LicenseState.Invalid:
                //let's try to renew! 
                break;  
            
            default:
                throw new ArgumentOutOfRangeException();
        }

        //
        // License seems to be invalid. Let's renew!
        //
        // Don't check activation responses for errors. We just want to know if a valid license has been returned.
        // All errors will be catched and ignored.
        // Implement explicit and in console visible license activation in the tools instead.
        //
        try
        {
            // Uses the permanent edition; trial licenses are only requested through the explicit
            // activation command.
            var activationResponse = await RequestLicenseActivationInternal(sysId, false).ConfigureAwait(false);
            switch (activationResponse.Result)
            {
                case AcquireLicenseResult.MercuryLicenseIssued:
                case AcquireLicenseResult.MercuryLicenseIssuedReplacedOldOne:
                    var license2 = new License(activationResponse.LicenseData).Parse() ?? new License();
                    // A license from the server is stored only if it passes the same local checks,
                    // so a mismatched version or system ID is never written.
                    if (ValidateLicense(license2, sysId) == LicenseState.Valid)
                    {
                        //save updated license to file system
                        var dataPath = _fileSystemService.GetDataPath();
                        _fileSystemService.EnsureDirectoryExists(dataPath);

                        // Overwrites the existing license for this system.
                        _fileSystemService.WriteAllBytes(
                            Path.Combine(dataPath, $"SAP_{sysId}.lic"), activationResponse.LicenseData);
                        log.LogInformation("License for system '{sysId}' has been updated. Version: {version}, Expiration date: {expirationDate}", sysId, license2.Version, activationResponse.ExpirationDate.ToShortDateString());
                    }
                    else
                    {
                        log.LogWarning("Acquired an invalid license from license server. Please contact support.");
                    }

                    break;
                case AcquireLicenseResult.Failed:
                    break;
                case AcquireLicenseResult.CustomerUnknown:
                    break;
                case AcquireLicenseResult.NoMoreLicensesAvailable:
                    break;
                case AcquireLicenseResult.NoCustomerLicense:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
        catch (Exception ex)
        {
            log.LogDebug(ex, "Automatic license activation failed.");
        }
        
    }

    /// <summary>
    /// Returns null when the file is missing, and also when Parse fails.
    /// </summary>
    private License GetLicense(string sysId)
    {
        var licenceFile = Path.Combine(_fileSystemService.GetDataPath(), $"SAP_{sysId}.lic");
        if (!_fileSystemService.FileExists(licenceFile))
            return null;

        return new License(_fileSystemService.ReadAllBytes(licenceFile)).Parse();
    }

    private void RemoveLicenseAfterCheck(string sysId)
    {
        var licenceFile = Path.Combine(_fileSystemService.GetDataPath(), $"SAP_{sysId}.lic");
        _fileSystemService.FileDelete(licenceFile);
    }

    /// <summary>
    ///     Requests a new license
    /// </summary>
    /// <param name="sysId"></param>
    /// <param name="evaluation"></param>
    /// <returns></returns>
    public async Task<License> RequestLicenseActivation(string sysId, bool evaluation)
    {
        var response = await RequestLicenseActivationInternal(sysId, evaluation);

        switch (response.Result)
        {
            case AcquireLicenseResult.MercuryLicenseIssued:
            case AcquireLicenseResult.MercuryLicenseIssuedReplacedOldOne:
                //
                // It's not required to call license extensions parse method. 
                // The licence data is secured by the license server.
                // But we do this to avoid errors on the licence-server reveals an issue with licenses.
                // This way the activation fails for sure because activated licenses are validated.
                //
                var license = new License(response.LicenseData).Parse() ?? new License();
                return license;
            case AcquireLicenseResult.NoMoreLicensesAvailable:
                throw evaluation
                    ? new LicensingException(
                        "No more temporary licenses are available for your customer record.\n" +
                        "To request a permanent license start the command again without the option --temp.")
                    : new LicensingException(
                        "No more permanent licenses are available for your customer record.\n" +
                        "To request a temporary license start the command again with the option --temp.");
            default:
                throw new LicensingException($"online activation failed with an unexpected result code {response.Result}. Please try again later or contact support.");
        }
    }

    public void SaveLicense(License license)
    {
        // Licenses bound to a system are stored per system ID; anything else is taken as the
        // customer license and replaces the existing one.
        var licenseName = license.HasInstanceKey ? $"SAP_{license.InstanceKey}.lic" : "customer_license.lic";
        // Unlike the renewal path this does not create the data directory first.
        _fileSystemService.WriteAllBytes(Path.Combine(_fileSystemService.GetDataPath(),licenseName), license.LicenseData);

    }

    public License GetCustomerLicense()
    {
        var licenceFile = Path.Combine(_fileSystemService.GetDataPath(), "customer_license.lic");
        if (!_fileSystemService.FileExists(licenceFile))
            return new();

        var license = GetLicenseFromFile(licenceFile);
        // Parse is called a second time on the result of GetLicenseFromFile.
        return license.Parse() ?? new License();
    }

    //
    // Main method to request an online license activation from Licensing server
    //
    private async Task<AcquireLicenseResponse> RequestLicenseActivationInternal(string sysId, bool evaluation)
    {
        // A missing data folder or customer license file is reported as NoCustomerLicense without
        // contacting the server.
        var result = new AcquireLicenseResponse
        {
            Result = AcquireLicenseResult.NoCustomerLicense
        };

        var dataPath = _fileSystemService.GetDataPath();
        if (!_fileSystemService.DirectoryExists(dataPath))
            return result;

        //request license activation
        var licenceFile = Path.Combine(dataPath, "customer_license.lic");
        if (!_fileSystemService.FileExists(licenceFile))
            return result;

        // load customer record
        var customerLicenceData = _fileSystemService.ReadAllBytes(licenceFile);
        var customerLicense = new License(customerLicenceData).Parse() ?? new License();

        // Create activation request
        var request = new AcquireSingleInstanceLicenseRequest
        {
            Proof = customerLicenceData,
            CustomerNo = customerLicense.HasCustomerNo ? customerLicense.CustomerNo : null,
            ProductId = Guid.Parse("{2EC42374-A1D0-4A5B-B983-F0BA4BDC494F}"),
            Edition = evaluation ? "Trial" : "Standard",
            Version = GetProductVersion(),
            InstanceKey = sysId
        };

        return await LicensingClient.AcquireSingleInstanceLicense(request);
    }
}
