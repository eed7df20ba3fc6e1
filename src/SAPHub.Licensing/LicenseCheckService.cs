/*
 * Decides whether one SAP system is licensed by reading "<sysid>.lic" from the data folder and
 * returning a LicenseState. The file goes through LicenseExtensions.Parse, and then its instance
 * key must equal the system id. Its version must equal the product's major version followed by
 * ".x", and any expiration date is compared with a time taken from HTTP Date headers. A Valid
 * result sets Validated, after which every call returns Valid whatever system id is passed.
 */
using System.Net.Http;
using System.Reflection;

namespace SAPHub.Licensing;

internal class LicenseCheckService(IFileSystemService fileSystemService) : ILicenseCheckService
{
    public bool Validated { get; private set; }

    /// <summary>
    /// Takes the time from the Date header of a HEAD request, trying two web servers in turn, and
    /// falls back to the local clock only when neither returns a Date.
    /// </summary>
    [Obfuscation(Feature = "virtualization", Exclude = false)]
    private static DateTime GetCurrentDateTime()
    {
        var time = GetDateTimeViaHttp("http://www.google.com"); // use an http based site as a time source into internet:)
        var sysTime = DateTime.Now;
        if (time != DateTime.MinValue)
            return time;

        // Try again.. internet exceptions happen.
        time = GetDateTimeViaHttp("http://download.windowsupdate.com");

        if (time == DateTime.MinValue)
            return sysTime;
        return time;
    }

    /// <summary>
    /// Builds the version string that licenses must carry, the major number plus ".x", so major 3
    /// gives "3.x". A missing type or field gives an empty major and therefore ".x", while an
    /// exception falls back to the major of the assembly version.
    /// </summary>
    [Obfuscation(Feature = "virtualization", Exclude = false)]
    public static string GetProductVersion()
    {
        var assembly = typeof(LicenseCheckService).Assembly;

        string major;
        try
        {
            var assemblyName = assembly.GetName().Name;
            var gitVersionType = assembly.GetType(assemblyName + ".GitVersionInformation");

            major = gitVersionType?.GetField("Major")?.GetRawConstantValue() as string ?? "";
        }
        catch (Exception)
        {
            major = assembly.GetName().Version?.Major.ToString() ?? "";
        }

        return major + ".x";
    }

    [Obfuscation(Feature = "virtualization", Exclude = false)]
    public LicenseState ValidateLicense(string sysId)
    {
        if (Validated)
            return LicenseState.Valid;
            
        var fileName = Path.Combine(fileSystemService.GetDataPath(), sysId + ".lic");

        // A missing file gives an empty License, and Parse returns null when the signed XML lacks
        // the expected License element; both cases end as Invalid below.
        var license = fileSystemService.FileExists(fileName)
            ? new License(fileSystemService.ReadAllBytes(fileName)).Parse()
            : new License();

        if (license == null)
            return LicenseState.Invalid;

        if (license.Empty)
        {
            return LicenseState.Invalid;
        }

        // A customer number without an instance key marks an activation license, so the system
        // still needs activation rather than being invalid.
        if (!license.HasInstanceKey)
        {
            if(!license.HasCustomerNo)
                return LicenseState.Invalid;

            return LicenseState.ActivationRequired;
        }

        if (sysId != license.InstanceKey)
            return LicenseState.Invalid;

        if (!license.HasVersion)
            return LicenseState.Invalid;


        if (license.Version != GetProductVersion())
            return LicenseState.Invalid;

        if(!license.HasExpirationDate)
        {
            Validated = true;
            return LicenseState.Valid;
        }

        var currentDateTime = GetCurrentDateTime();

            
        // Expiration parses to midnight of its date, so at noon on that same day the difference is
        // -0.5 days and the result is Expired.
        var dayToExpire = (license.ExpirationDate - currentDateTime);
        if (dayToExpire.TotalDays < 0)
            return LicenseState.Expired;

        Validated = true;
        return LicenseState.Valid;
    }

    /// <summary>
    /// Waits up to 40 seconds for a HEAD response, and any exception, timeout or missing Date
    /// header returns DateTime.MinValue, the value the caller tests for. The header time is
    /// converted to local time so it can stand in for DateTime.Now.
    /// </summary>
    private static DateTime GetDateTimeViaHttp(string url)
    {
        try
        {
            var httpClient = new HttpClient();
            var mailboxHttpTask = httpClient.SendAsync(new HttpRequestMessage(HttpMethod.Head, url));

            if (!mailboxHttpTask.Wait(new TimeSpan(0,0,40)))
                throw new TimeoutException();

            var response = mailboxHttpTask.Result;
            if (response.Headers.Date != null)
            {
                var resp = response.Headers.Date.Value;
                return resp.LocalDateTime;
            }
        }
        catch (Exception)
        {
            //No internet
        }
        return DateTime.MinValue;
    }
}
