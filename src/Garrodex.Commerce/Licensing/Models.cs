/*
 * JSON wire models for licensing. Requests and responses travel inside envelopes whose enum tag
 * names the concrete type of the untyped body. JsonProperty attributes fix the property names, so
 * renaming a C# property keeps the wire format. Json.NET writes enums as numbers by default, so
 * reordering enum members changes what existing values mean.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;

namespace Garrodex.Commerce.Licensing
{
    /// <summary>
    /// Request envelope. RequestType is nullable; a missing tag becomes Unknown on reading, and
    /// RequestSerializer rejects Unknown.
    /// </summary>
    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = true)]
    public class LicenseCommand
    {
        [JsonProperty("requestType")]
        public LicenseCommandRequestType? RequestType { get; set; }
        [JsonProperty("request")]
        public Object Request { get; set; }
    }

    /// <summary>
    /// Response envelope. Response holds the body, and ResponseSerializer chooses the body's
    /// concrete type from ResponseType.
    /// </summary>
    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = true)]
    public class LicenseCommandResponse
    {
        [JsonProperty("response")]
        public Object Response { get; set; }
        [JsonProperty("responseType")]
        public LicenseCommandResponseType? ResponseType { get; set; }
    }

    /// <summary>
    /// Fields shared by activation requests; their public properties also satisfy
    /// IRequestWithProof.
    /// </summary>
    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = true)]
    public abstract class ActivationLicenseRequestBase : ILicenseRequest, IRequestWithProof
    {
        [JsonProperty("productId")]
        public Guid ProductId { get; set; }
        [JsonProperty("customerNo")]
        public string CustomerNo { get; set; }
        /// <summary>
        /// Json.NET writes byte arrays as base64 strings.
        /// </summary>
        [JsonProperty("proof")]
        public byte[] Proof { get; set; }
    }

    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = true)]
    public class VerifyLicenseResponse : ILicenseResponse
    {
        [JsonProperty("expirationDate")]
        public DateTime ExpirationDate { get; set; }
        [JsonProperty("status")]
        public LicenseStatus Status { get; set; }
    }

    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = true)]
    public class VerifyLicenseRequest : ILicenseRequest
    {
        /// <summary>
        /// License bytes to verify, sent as a base64 string.
        /// </summary>
        [JsonProperty("licenseData")]
        public byte[] LicenseData { get; set; }
    }

    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = true)]
    public class AcquireSingleInstanceLicenseRequest : ActivationLicenseRequestBase
    {
        [JsonProperty("instanceKey")]
        public string InstanceKey { get; set; }
        [JsonProperty("instanceName")]
        public string InstanceName { get; set; }
        [JsonProperty("version")]
        public string Version { get; set; }
        [JsonProperty("edition")]
        public string Edition { get; set; }

        /// <summary>
        /// Builds a map holding only fields that are not null, empty or whitespace, added in a
        /// fixed key order; ProductId and Proof are left out. Example: InstanceKey "A1", Version "
        /// " and Edition "Pro" give {InstanceKey: A1, Edition: Pro}. Each key is added at most
        /// once, so Add cannot throw on duplicates.
        /// </summary>
        public IDictionary<string, string> ToLicenseProperties()
        {
            var properties = new Dictionary<string, string>();
            if(!string.IsNullOrWhiteSpace(InstanceKey))
                properties.Add("InstanceKey", InstanceKey);
            if (!string.IsNullOrWhiteSpace(Version))
                properties.Add("Version", Version);
            if (!string.IsNullOrWhiteSpace(Edition))
                properties.Add("Edition", Edition);
            if (!string.IsNullOrWhiteSpace(CustomerNo))
                properties.Add("CustomerNo", CustomerNo);
            if (!string.IsNullOrWhiteSpace(InstanceName))
                properties.Add("InstanceName", InstanceName);

            return properties;
        }
    }

    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = true)]
    public class AcquireLicenseResponse : ILicenseResponse
    {
        [JsonProperty("licenseId")]
        public string LicenseId { get; set; }
        [JsonProperty("licenseData")]
        public byte[] LicenseData { get; set; }
        [JsonProperty("expirationDate")]
        public DateTime ExpirationDate { get; set; }
        [JsonProperty("result")]
        public AcquireLicenseResult Result { get; set; }
        [JsonProperty("licenseType")]
        public LicenseType LicenseType { get; set; }
    }




    /// <summary>
    /// Unknown is the zero value, so a missing or null tag maps to it and the serializers throw for
    /// it.
    /// </summary>
    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = true)]
    public enum LicenseCommandRequestType
    {
        Unknown,
        AcquireSingleInstanceLicense,
        VerifyLicense
    }

    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = true)]
    public enum LicenseCommandResponseType
    {
        Unknown,
        AcquireLicense,
        VerifyLicense
    }

    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = true)]
    public enum LicenseStatus
    {
        Unknown = 0,
        Valid = 1,
        InvalidData = 2,
        InvalidSignature = 3,
        Disabled = 4,
        Expired = 5
    }

    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = true)]
    public enum AcquireLicenseResult
    {
        Unknown = 0,
        LicenseAcquired = 1,
        LicenseExists = 2,
        NoLicenseAvailable = 3,
        ProductNotFound = 4,
        CustomerNotFound = 5
    }

    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = true)]
    public enum LicenseType
    {
        /// <summary>
        /// The only license format defined; as the zero value, it is also what a missing field
        /// deserializes to.
        /// </summary>
        InstanceKeyXml = 0
    }
}
