/*
 * Mirrors RequestSerializer for responses. Serialize tags a response with its kind. Deserialize
 * reads the envelope, picks the concrete type from the tag and rebuilds the body. LicensingClient
 * calls the string overload on each successful reply body.
 */
using System;
using Newtonsoft.Json;

namespace Garrodex.Commerce.Licensing
{
    public static class ResponseSerializer
    {
        
        /// <summary>
        /// Unknown, which includes a missing tag, throws ArgumentOutOfRangeException.
        /// </summary>
        public static Type GetResponseType(LicenseCommandResponseType responseType)
        {
            switch (responseType)
            {
                case LicenseCommandResponseType.AcquireLicense:
                    return typeof(AcquireLicenseResponse);
                case LicenseCommandResponseType.VerifyLicense:
                    return typeof(VerifyLicenseResponse);
                    default:
                        throw new ArgumentOutOfRangeException(nameof(responseType), responseType, null);
            }
        }

        public static LicenseCommandResponse Serialize<TResponse>(TResponse response) where TResponse : ILicenseResponse
        {
            var command = new LicenseCommandResponse
            {
                Response = response

            };

            // Other response types throw InvalidOperationException.
            switch (response)
            {
                case AcquireLicenseResponse _:
                    command.ResponseType = LicenseCommandResponseType.AcquireLicense;
                    break;
                case VerifyLicenseResponse _:
                    command.ResponseType = LicenseCommandResponseType.VerifyLicense;
                    break;
                    default: throw new InvalidOperationException("unknown response");
            }
            return command;
        }

        /// <summary>
        /// Parses the envelope first, then hands it to the typed overload.
        /// </summary>
        public static ILicenseResponse Deserialize(string response)
        {
            return Deserialize(JsonConvert.DeserializeObject<LicenseCommandResponse>(response));
        }
        public static ILicenseResponse Deserialize(LicenseCommandResponse response)
        {
            var responseType = GetResponseType(response.ResponseType.GetValueOrDefault());
            // The body arrives as a generic JSON object, so it is re-serialized and read again as
            // the chosen concrete type.
            var bodyString = JsonConvert.SerializeObject(response.Response);
            return JsonConvert.DeserializeObject(bodyString, responseType) as ILicenseResponse;
        }

    }
}
