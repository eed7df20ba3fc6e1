/*
 * Wraps a license request or response as raw JSON plus a type tag, so the receiver can choose the
 * concrete class before it parses the payload.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garrodex.Commerce.Backend.Licensing
{
    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = true)]
    public class LicenseCommand
    {
        /// <summary>
        /// When Request is present, a null or Unknown tag makes RequestSerializer.Deserialize throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        [JsonPropertyName("requestType")]
        public LicenseCommandRequestType? RequestType { get; set; }
        [JsonPropertyName("request")]
        public JsonElement? Request { get; set; }
    }

    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = true)]
    public class LicenseCommandResponse
    {
        [JsonPropertyName("response")]
        public JsonElement? Response { get; set; }
        [JsonPropertyName("responseType")]
        public LicenseCommandResponseType? ResponseType { get; set; }
    }
}
