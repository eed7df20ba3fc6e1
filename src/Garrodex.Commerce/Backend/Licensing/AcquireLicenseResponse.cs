using System;
using System.Reflection;
using System.Text.Json.Serialization;

namespace Garrodex.Commerce.Backend.Licensing
{
    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = true)]
    public class AcquireLicenseResponse : ILicenseResponse
    {
        [JsonPropertyName("licenseId")]
        public string LicenseId { get; set; }
        [JsonPropertyName("licenseData")]
        public byte[] LicenseData { get; set; }
        [JsonPropertyName("expirationDate")]
        public DateTime ExpirationDate { get; set; }
        [JsonPropertyName("result")]
        public AcquireLicenseResult Result { get; set; }
        [JsonPropertyName("licenseType")]
        public LicenseType LicenseType { get; set; }
    }
}
