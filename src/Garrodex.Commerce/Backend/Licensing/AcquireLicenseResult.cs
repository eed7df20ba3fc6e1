/*
 * Lists the possible outcomes of a request for a license. The member order fixes each value's
 * underlying integer.
 */
using System.Reflection;

namespace Garrodex.Commerce.Backend.Licensing
{
    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = true)]
    public enum AcquireLicenseResult
    {
        /// <summary>
        /// Unknown is value zero, so a default-initialized result reads as Unknown.
        /// </summary>
        Unknown,
        LicenseAcquired,
        LicenseExists,
        NoLicenseAvailable,
        ProductNotFound,
        CustomerNotFound,
        MercuryLicenseIssued,
        MercuryLicenseIssuedReplacedOldOne,
        Failed,
        CustomerUnknown,
        NoMoreLicensesAvailable,
        NoCustomerLicense
    }
}
