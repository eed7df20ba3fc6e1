/*
 * Wraps license requests in a type-tagged LicenseCommand and turns a received command back into
 * its concrete request. The tag set by Serialize and the type chosen by GetRequestType must stay
 * in step for a round trip to work.
 */
using System;
using Newtonsoft.Json;

namespace Garrodex.Commerce.Licensing
{
    public static class RequestSerializer
    {
        
        /// <summary>
        /// Maps a tag to its request class; Unknown and undefined values throw
        /// ArgumentOutOfRangeException.
        /// </summary>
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

        public static LicenseCommand Serialize<TRequest>(TRequest request) where TRequest : ILicenseRequest
        {
            var command = new LicenseCommand
            {
                Request = request
                
            };

            // Any request type without a case here throws, so a new request class needs a case
            // here and in GetRequestType.
            switch (request)
            {
                case AcquireSingleInstanceLicenseRequest _:
                    command.RequestType = LicenseCommandRequestType.AcquireSingleInstanceLicense;
                    break;
                case VerifyLicenseRequest _:
                    command.RequestType = LicenseCommandRequestType.VerifyLicense;
                    break;
                default: throw new InvalidOperationException("unknown response");
            }
            return command;
        }

        public static ILicenseRequest Deserialize(LicenseCommand command)
        {
            var responseType = GetRequestType(command.RequestType.GetValueOrDefault());
            // After JSON reading, Request is a generic JSON object rather than a typed request, so
            // it is written back to JSON and read again as the chosen type.
            var bodyString = JsonConvert.SerializeObject(command.Request);
            return JsonConvert.DeserializeObject(bodyString, responseType) as ILicenseRequest;
        }

    }
}
