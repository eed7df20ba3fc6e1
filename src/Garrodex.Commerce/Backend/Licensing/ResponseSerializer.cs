/*
 * Mirrors RequestSerializer for responses. Serialize wraps a response in a LicenseCommandResponse
 * tagged by its runtime class, and Deserialize uses that tag to pick the class the payload is
 * parsed into. The string overload takes a raw HTTP body, parses the envelope first and then hands
 * it to the envelope overload.
 */
using System;
using System.Text.Json;

namespace Garrodex.Commerce.Backend.Licensing
{
    public static class ResponseSerializer
    {
      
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

        public static LicenseCommandResponse Serialize<TResponse>(TResponse response)
            where TResponse : ILicenseResponse
        {
            var ret = new LicenseCommandResponse
            {
                Response = JsonSerializer.SerializeToElement(response, RequestSerializer.JsonOptions)
            };

            ret.ResponseType = response switch
            {
                AcquireLicenseResponse _ => LicenseCommandResponseType.AcquireLicense,
                VerifyLicenseResponse _ => LicenseCommandResponseType.VerifyLicense,
                _ => throw new InvalidOperationException("unknown response")
            };

            return ret;
        }

        public static ILicenseResponse Deserialize(string response)
        {
            // This envelope parse passes no options, so names must match "response" and
            // "responseType" case-sensitively. The payload parse below uses the case-insensitive
            // web options. A JSON body of null gives a null envelope.
            var command = JsonSerializer.Deserialize<LicenseCommandResponse>(response);

            return Deserialize(command);
        }

        public static ILicenseResponse Deserialize(LicenseCommandResponse response)
        {
            // A null envelope or a missing payload yields null instead of an exception.
            if (response?.Response == null)
                return null;

            // A missing tag maps to Unknown, which GetResponseType rejects with
            // ArgumentOutOfRangeException.
            var responseType = GetResponseType(response?.ResponseType ?? LicenseCommandResponseType.Unknown);

            return JsonSerializer.Deserialize(response.Response.Value, responseType, RequestSerializer.JsonOptions) as ILicenseResponse;
        }
    }
}
