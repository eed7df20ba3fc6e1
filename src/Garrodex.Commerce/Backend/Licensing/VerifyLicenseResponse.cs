using System;
using System.Reflection;
using System.Text.Json.Serialization;

namespace Garrodex.Commerce.Backend.Licensing
{
    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = true)]
    public class VerifyLicenseResponse : ILicenseResponse
    {
        [JsonPropertyName("expirationDate")]
        public DateTime ExpirationDate { get; set; }
        [JsonPropertyName("status")]
        public LicenseStatus Status { get; set; }
    }
}
