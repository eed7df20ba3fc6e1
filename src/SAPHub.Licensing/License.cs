/*
 * Holds raw license bytes and, once parsed, the license fields as a dictionary of strings. Only
 * the two-argument constructor, fed the key="value" lines that LicenseExtensions.Parse builds, can
 * set Empty to false. Each value getter reads a fixed key and throws KeyNotFoundException when
 * that key is missing, so callers test the matching Has property first.
 */
using System.Globalization;

namespace SAPHub.Licensing;

internal class License
{
    private readonly Dictionary<string, string> _licenseProperties = new Dictionary<string, string>();
    public byte[] LicenseData { get; } = [];

    public bool Empty { get; } = true;

    public License()
    {
            
    }

    public License(byte[] licenseData)
    {
        LicenseData = licenseData;
    }

    /// <summary>
    /// Zero-length data leaves the license empty with no properties, and non-empty data with blank
    /// text keeps the bytes but still leaves Empty true.
    /// </summary>
    public License(byte[] licenseData, string parsedLicenseData)
    {
        if (licenseData.Length == 0)
            return;

        LicenseData = licenseData;
        if (string.IsNullOrWhiteSpace(parsedLicenseData))
            return;

        var lines = parsedLicenseData.Split('\n');
        foreach (var line in lines)
        {
            // Splitting on every '=' means a value that contains '=' gives more than two parts, so
            // that line is skipped; for example, CustomerNo="123" gives key CustomerNo and value
            // 123 once the quotes are trimmed.
            var keyValue = line.Split('=');
            if (keyValue.Length != 2)
                continue;

            var key = keyValue[0].Trim('"');
            var value = keyValue[1].Trim('"');
            // A repeated key makes Add throw ArgumentException, which Parse catches before
            // returning the unparsed license.
            _licenseProperties.Add(key, value);
        }

        Empty = false;
    }

    public IReadOnlyDictionary<string, string> Properties => _licenseProperties;

    public string InstanceKey => _licenseProperties["InstanceKey"];
    public bool HasInstanceKey => _licenseProperties.ContainsKey("InstanceKey");

    /// <summary>
    /// The stored date must be eight digits, year then month then day, and any other form makes
    /// ParseExact throw.
    /// </summary>
    public DateTime ExpirationDate =>
        DateTime.ParseExact(_licenseProperties["ExpirationDate"], "yyyyMMdd", CultureInfo.InvariantCulture);
    public bool HasExpirationDate => _licenseProperties.ContainsKey("ExpirationDate");

    public string CustomerNo => _licenseProperties["CustomerNo"];
    public bool HasCustomerNo => _licenseProperties.ContainsKey("CustomerNo");
    public  string Identifier => _licenseProperties["Identifier"];

    public bool HasIdentifier => _licenseProperties.ContainsKey("Identifier");

    public bool HasVersion => _licenseProperties.ContainsKey("Version");
    public string Version => _licenseProperties["Version"];
}
