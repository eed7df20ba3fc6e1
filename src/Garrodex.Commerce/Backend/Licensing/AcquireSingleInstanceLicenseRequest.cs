/*
 * Carries a request for a license bound to one instance. It adds instance key, name, version and
 * edition to the product, customer and proof fields it inherits. ToLicenseProperties flattens the
 * filled-in string fields into a dictionary keyed by property name.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Garrodex.Commerce.Backend.Licensing
{
    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = true)]
    public class AcquireSingleInstanceLicenseRequest : ActivationLicenseRequestBase
    {
  
        [JsonPropertyName("instanceKey")]
        public string InstanceKey { get; set; }
        [JsonPropertyName("instanceName")]
        public string InstanceName { get; set; }
        [JsonPropertyName("version")]
        public string Version { get; set; }
        [JsonPropertyName("edition")]
        public string Edition { get; set; }

        /// <summary>
        /// Keys come from nameof, so renaming a property changes its key. ProductId and Proof are
        /// never included.
        /// </summary>
        public IDictionary<string, string> ToLicenseProperties()
        {
            var ret = new Dictionary<string, string>();
            // Null, empty or whitespace-only values are skipped: a Version of " " adds no Version
            // key, and an all-blank request yields an empty dictionary.
            if (!string.IsNullOrWhiteSpace(InstanceKey))
                ret.Add(nameof(InstanceKey), InstanceKey);
            if(!string.IsNullOrWhiteSpace(Version))
                ret.Add(nameof(Version), Version);
            if (!string.IsNullOrWhiteSpace(Edition))
                ret.Add(nameof(Edition), Edition);
            if(!string.IsNullOrWhiteSpace(CustomerNo))
                ret.Add(nameof(CustomerNo), CustomerNo);
            if (!string.IsNullOrWhiteSpace(InstanceName))
                ret.Add(nameof(InstanceName), InstanceName);
            return ret;
        }

    }
}
