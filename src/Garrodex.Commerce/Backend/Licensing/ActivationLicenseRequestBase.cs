/*
 * Holds the product id, customer number and proof bytes shared by activation requests, and exposes
 * them through both ILicenseRequest and IRequestWithProof.
 */
using System;
using System.Reflection;
using System.Text.Json.Serialization;

namespace Garrodex.Commerce.Backend.Licensing
{
    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = true)]
    public abstract class ActivationLicenseRequestBase : ILicenseRequest, IRequestWithProof
    {
        /// <summary>
        /// Nullable, so a request without a productId keeps null here rather than an empty Guid.
        /// </summary>
        [JsonPropertyName("productId")]
        public Guid? ProductId { get; set; }

        [JsonPropertyName("customerNo")]
        public string CustomerNo { get; set; }

        [JsonPropertyName("proof")]
        public byte[] Proof { get; set; }
    }
}
