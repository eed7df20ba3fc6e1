/*
 * Asks the server to check a license, carrying the license bytes, which System.Text.Json writes as
 * a Base64 string.
 */
using System.Reflection;
using System.Text.Json.Serialization;

namespace Garrodex.Commerce.Backend.Licensing
{
    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = true)]
    public class VerifyLicenseRequest : ILicenseRequest
    {
        [JsonPropertyName("licenseData")]
        public byte[] LicenseData { get; set; }
    }
}
