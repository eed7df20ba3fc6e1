/*
 * Converts license requests to and from the LicenseCommand envelope, using JSON options that
 * ResponseSerializer shares. Serialize stores the request as a JsonElement and tags it by its
 * runtime class. Deserialize reads that tag back through GetRequestType to choose the class to
 * parse into.
 */
using System;
using System.Text.Json;

namespace Garrodex.Commerce.Backend.Licensing
{
    public static class RequestSerializer
    {
        /// <summary>
        /// Web defaults give camelCase names and case-insensitive reading. The field is public and
        /// assignable, so any change affects both serializers.
        /// </summary>
        public static JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        public static Type GetRequestType(LicenseCommandRequestType requestType)
        {
            switch (requestType)
            {
                case LicenseCommandRequestType.AcquireSingleInstanceLicense:
                    return typeof(AcquireSingleInstanceLicenseRequest);
                case LicenseCommandRequestType.VerifyLicense:
                    return typeof(VerifyLicenseRequest);
                default:
                    throw new ArgumentOutOfRangeException(nameof(requestType), requestType, null);
            }
        }

        public static LicenseCommand Serialize<TRequest>(TRequest request)
            where TRequest : ILicenseRequest
        {
            var ret = new LicenseCommand
            {
                Request = JsonSerializer.SerializeToElement(request, JsonOptions)
            };

            // The tag follows the runtime class of the request. Any class not listed here throws
            // InvalidOperationException after the payload has already been serialized.
            ret.RequestType = request switch
            {
                AcquireSingleInstanceLicenseRequest _ => LicenseCommandRequestType.AcquireSingleInstanceLicense,
                VerifyLicenseRequest _ => LicenseCommandRequestType.VerifyLicense,
                _ => throw new InvalidOperationException("unknown response")
            };

            return ret;
        }

        public static ILicenseRequest Deserialize(LicenseCommand command)
        {
            if (command?.Request == null)
                return null;

            // A missing tag becomes Unknown, which GetRequestType rejects with
            // ArgumentOutOfRangeException.
            var requestType = GetRequestType(command?.RequestType ?? LicenseCommandRequestType.Unknown);

            // The as cast yields null if the parsed object is not an ILicenseRequest.
            return JsonSerializer.Deserialize(command.Request.Value, requestType, JsonOptions) as ILicenseRequest;
        }

    }
}
